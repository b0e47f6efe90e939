using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenTelemetry.Exporter.Geneva;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Owns the logger factory for the library's own heartbeat and diagnostic records, which go to the
/// same destination as the audit records. Each record carries its fields as one JSON string under
/// the key CustomData, the one SecurityEventIndexMap key that fits, so both exporters take it.
/// </summary>
internal static class DiagnosticFactory
{
    private static readonly object SyncObj = new();

    private static readonly IReadOnlyDictionary<string, string> TableNameMappings
        = new Dictionary<string, string>
        {
            [AuditType.Heartbeat] = AuditType.Heartbeat,
            [AuditType.Diagnostic] = AuditType.Diagnostic,
        };

    private static ILoggerFactory Factory;

    internal static void Initialize(AuditOptions auditOptions)
    {
        var factory = LoggerFactory.Create(builder => builder.AddOpenTelemetry(options =>
        {
            if (auditOptions.Destination is AuditLogDestination.ETW or AuditLogDestination.UnixDomainSocket)
            {
                var configure = AuditOptionsExtensions.MapAuditOptionsToGenevaExporterOptions(auditOptions);
                options.AddGenevaLogExporter(exporterOptions =>
                {
                    configure(exporterOptions);
                    exporterOptions.TableNameMappings = TableNameMappings;
                });
            }
            else
            {
                options.AddAuditExporter(auditOptions);
            }
        }));

        lock (SyncObj)
        {
            Factory?.Dispose();
            Factory = factory;
        }
    }

    /// <summary>
    /// Before Initialize and after Dispose, records are dropped.
    /// </summary>
    internal static ILogger CreateLogger(string auditType)
    {
        return Factory?.CreateLogger(auditType) ?? NullLogger.Instance;
    }

    /// <summary>
    /// Logs one record of the audit type, its fields written as one JSON string under CustomData.
    /// </summary>
    internal static void Log(string auditType, IDictionary<string, string> fields)
    {
        CreateLogger(auditType).LogInformation("{CustomData}", JsonSerializer.Serialize(fields));
    }

    internal static void Dispose()
    {
        lock (SyncObj)
        {
            Factory?.Dispose();
            Factory = null;
        }
    }
}
