/*
 * Chooses the default connection string for an audit destination and tells whether the default
 * Unix socket file exists at the moment of the call.
 */
using System.IO;

namespace OpenTelemetry.Audit.Geneva;

internal static class AuditConnectionStringHelper
{
    internal const string DefaultWindowsConnectionString = "EtwSession=OpenTelemetry";

    private const string DefaultLinuxSocketPath = "/var/run/mdsd/default_fluent.socket";

    /// <summary>
    /// Built from the same path that UnixSocketFileExists checks, so the two always name one file.
    /// </summary>
    internal const string DefaultLinuxConnectionString = "Endpoint=unix:" + DefaultLinuxSocketPath;

    /// <summary>
    /// Looked up at each call, so an agent that starts later is found.
    /// </summary>
    internal static bool UnixSocketFileExists => File.Exists(DefaultLinuxSocketPath);

    internal static string GetDefaultConnectionString(AuditLogDestination destination)
    {
        // Any destination other than UnixDomainSocket falls back to the ETW session string.
        return destination == AuditLogDestination.UnixDomainSocket
            ? DefaultLinuxConnectionString
            : DefaultWindowsConnectionString;
    }
}
