/*
 * Wires audit logging into OpenTelemetry logger options. AddGenevaAudit builds options from the
 * caller's action and fills in a default connection string for the chosen destination when none is
 * set. It then initializes the diagnostics handler and the heartbeats from those options. ETW and
 * Unix domain socket destinations are routed to the Geneva log exporter, and every other
 * destination goes to AuditLogExporter behind a reentrant export processor.
 */
using System;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Exporter.Geneva;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Audit.Geneva;

internal static class AuditOptionsExtensions
{
    internal static OpenTelemetryLoggerOptions AddGenevaAudit(
        this OpenTelemetryLoggerOptions options, Action<AuditOptions> configure = null)
    {
        if (options == null)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentNullException>(nameof(options));
        }

        // Initialize audit options with a connection string.
        AuditOptions auditOptions = BuildAuditOptions(configure);

        // Initialize Heartbeats and Diagnostics Exception Handler
        // re-initialization is okay if audit options change
        InitializeHeartbeatsAndDiagnostic(auditOptions);

        // Any other destination value, SecurityEvent included, falls through to the
        // AuditLogExporter path below.
        if (auditOptions.Destination is AuditLogDestination.ETW or AuditLogDestination.UnixDomainSocket)
        {
            Action<GenevaExporterOptions> genevaAuditOptions = MapAuditOptionsToGenevaExporterOptions(auditOptions);

            return options.AddGenevaLogExporter(genevaAuditOptions);
        }

        return options.AddAuditExporter(auditOptions);
    }

    private static AuditOptions BuildAuditOptions(Action<AuditOptions> configure)
    {
        AuditOptions auditOptions = new();
        configure?.Invoke(auditOptions);

        // A whitespace-only string counts as unset, just like null or empty.
        if (string.IsNullOrWhiteSpace(auditOptions.ConnectionString))
        {
            auditOptions.ConnectionString = AuditConnectionStringHelper.GetDefaultConnectionString(auditOptions.Destination);
        }
        return auditOptions;
    }

    private static void InitializeHeartbeatsAndDiagnostic(AuditOptions auditOptions)
    {
        AuditDiagnosticsExceptionHandler.Initialize(auditOptions);
        HeartbeatsRunner.Initialize(auditOptions);
    }

    internal static OpenTelemetryLoggerOptions AddAuditExporter(
        this OpenTelemetryLoggerOptions options, AuditOptions auditOptions)
    {
        var auditLogExporter = new AuditLogExporter(auditOptions);

        return options.AddProcessor(new ReentrantExportProcessor<LogRecord>(auditLogExporter));
    }

    internal static Action<GenevaExporterOptions> MapAuditOptionsToGenevaExporterOptions(AuditOptions auditOptions)
    {
        // The lambda captures auditOptions, so it reads the option values when the Geneva exporter
        // invokes it, not when it is created.
        return exporterOptions =>
        {
            exporterOptions.ConnectionString = auditOptions.ConnectionString;
            exporterOptions.TableNameMappings = AuditLogExporter.TableNameMappings;
            // Without prepopulated fields, the Geneva options keep their own value for this
            // property.
            if (auditOptions.PrepopulatedFields != null)
            {
                exporterOptions.PrepopulatedFields = auditOptions.PrepopulatedFields;
            }
        };
    }
}
