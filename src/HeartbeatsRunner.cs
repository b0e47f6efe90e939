using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Logs one AsmAuditHB record every heartbeat interval, from the first LogAudit on.
/// </summary>
internal static class HeartbeatsRunner
{
    internal static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromMinutes(5);

    private static readonly object SyncObj = new();

    private static AuditOptions Options;

    private static Timer Timer;

    /// <summary>
    /// Stops a running timer and keeps the options for the next Start.
    /// </summary>
    internal static void Initialize(AuditOptions auditOptions)
    {
        lock (SyncObj)
        {
            StopTimer();
            Options = auditOptions;
        }
    }

    /// <summary>
    /// The first call starts the timer; later calls do nothing.
    /// </summary>
    internal static void Start()
    {
        if (Timer != null)
        {
            return;
        }

        lock (SyncObj)
        {
            if (Timer == null && Options != null)
            {
                Timer = new Timer(EmitHeartbeat, Options, Options.HeartbeatInterval, Options.HeartbeatInterval);
            }
        }
    }

    internal static void Dispose()
    {
        lock (SyncObj)
        {
            StopTimer();
        }
    }

    private static void StopTimer()
    {
        Timer?.Dispose();
        Timer = null;
    }

    private static void EmitHeartbeat(object state)
    {
        var auditOptions = (AuditOptions)state;
        try
        {
            DiagnosticFactory.Log(AuditType.Heartbeat, new Dictionary<string, string>
            {
                [AuditSchema.AssetIdentity] = Utils.GetAssetIdentity(auditOptions.Destination),
                [AuditSchema.AuditVersion] = typeof(HeartbeatsRunner).Assembly.GetName().Version?.ToString(),
                [AuditSchema.OsVersion] = RuntimeInformation.OSDescription,
                [AuditSchema.Language] = "C#",
                [AuditSchema.Destination] = auditOptions.Destination.ToString(),
                [AuditSchema.Service] = auditOptions.ServiceId?.ToString(),
            });
        }
        // A timer callback that throws would end the process.
        catch (Exception ex)
        {
            AuditExporterEventSource.Log.EmitErrorEvent(ex);
        }
    }
}
