using System;
using System.Collections.Generic;

namespace OpenTelemetry.Audit.Geneva;

public class AuditOptions : ExporterOptions
{
    /// <summary>
    /// Gets or sets destination of Audit logs.
    /// </summary>
    public AuditLogDestination Destination { get; set; }

    /// <summary>
    /// Gets or sets the service identifier of the host the SDK is running on.
    /// </summary>
    public Guid? ServiceId { get; set; }


    /// <summary>
    /// Gets the default options for configuring the exporter to send audit events to the SecurityEvent Table.
    /// </summary>
    public static Action<AuditOptions> DefaultForSecurityEvent { get; } = options =>
    {
        options.Destination = AuditLogDestination.SecurityEvent;
        options.ConnectionString = AuditConnectionStringHelper.DefaultWindowsConnectionString;
    };

    /// <summary>
    /// Gets the default options for configuring the exporter to send audit events to ETW.
    /// </summary>
    public static Action<AuditOptions> DefaultForEtw { get; } = options =>
    {
        options.Destination = AuditLogDestination.ETW;
        // Replaces any PrepopulatedFields set earlier. Destination is assigned first because
        // GetAssetIdentity reads it.
        options.PrepopulatedFields = new Dictionary<string, object>
        {
            [AuditSchema.AssetIdentity] = Utils.GetAssetIdentity(options.Destination),
        };
        options.ConnectionString = AuditConnectionStringHelper.DefaultWindowsConnectionString;
    };

    /// <summary>
    /// Gets the default options for configuring the exporter to send socket events to a Telegraf unix socket.
    /// </summary>
    public static Action<AuditOptions> DefaultForUnixDomainSocket { get; } = options =>
    {
        options.Destination = AuditLogDestination.UnixDomainSocket;
        options.ConnectionString = AuditConnectionStringHelper.DefaultLinuxConnectionString;
    };

    /// <summary>
    /// Gets or sets the heartbeat emission interval.
    /// Default is every 5 minutes.
    /// </summary>
    public TimeSpan HeartbeatInterval { get; set; } = HeartbeatsRunner.DefaultHeartbeatInterval;
}
