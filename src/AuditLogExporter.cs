/*
 * Serializes each OpenTelemetry log record into a fixed array of string columns and hands it to a
 * security-event data transport, with the record's category name chosen as the destination. Export
 * clears the last recorded exception, then for each record fills a per-thread buffer through
 * SerializeAuditLogRecord and sends that buffer. SerializeAuditLogRecord first writes the envelope
 * fields taken from the record and the options, then the record's state values, each at the index
 * SecurityEventIndexMap gives for its key. The first failure in a batch is logged, stored so the
 * logging call can rethrow it, and ends the export.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Audit.Geneva;

internal class AuditLogExporter : BaseExporter<LogRecord>
{
    private readonly IDataTransport _dataTransport;
    private readonly AuditOptions _auditOptions;
    /// <summary>
    /// Each thread gets one buffer, created lazily with one slot per map entry (20 here) and reused
    /// for later records, so serializing and sending must happen on the same thread.
    /// </summary>
    private static readonly ThreadLocal<string[]> PayloadBuffer = new();

    /// <summary>
    /// Maps each logger category to the table of the same name; the Geneva exporter options also
    /// receive this map.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> TableNameMappings
        = new Dictionary<string, string>
        {
            ["AsmAuditDP"] = "AsmAuditDP",
            ["AsmAuditCP"] = "AsmAuditCP",
        };

    // Maps the Schema Property Names to the SecurityEvent Table columns
    private static readonly IReadOnlyDictionary<string, byte> SecurityEventIndexMap = new Dictionary<string, byte>
    {
        // Reserved Index 0
        [AuditSchema.Reserved] = 0,

        // PartA Schema fields, Indexes 1-6
        [".ver"] = 1,
        [".name"] = 2,
        [".time"] = 3,
        [".iKey"] = 4,
        ["dt.traceId"] = 5,
        ["dt.spanId"] = 6,

        // formerly Geneva's Part B Schema fields, Indexes 7-19
        ["CustomData"] = 7,
        ["OperationName"] = 8,
        ["OperationCategories"] = 9,
        ["OperationCategoryDescription"] = 10,
        ["OperationResult"] = 11,
        ["OperationResultDescription"] = 12,
        ["OperationAccessLevel"] = 13,
        ["CallerIdentities"] = 14,
        ["CallerIpAddress"] = 15,
        ["CallerAccessLevels"] = 16,
        ["CallerAgent"] = 17,
        ["TargetResources"] = 18,
        ["OperationType"] = 19,
    };


    public AuditLogExporter(AuditOptions auditOptions)
    {
        if (auditOptions == null)
        {
            AuditDiagnosticsExceptionHandler.EmitAndThrow<ArgumentNullException>(nameof(auditOptions));
        }

        _auditOptions = auditOptions;
        _dataTransport = new SecurityEventDataTransport();
    }

    public override ExportResult Export(in Batch<LogRecord> batch)
    {
        // Clearing first stops a stale exception from an earlier batch from being rethrown by
        // LogAudit after this batch succeeds.
        AuditDiagnosticsExceptionHandler.SetLastException(null);

        // Serializes and sends each logRecord to its corresponding MDS_Structured_Tables table
        foreach (var logRecord in batch)
        {
            try
            {
                SerializeAuditLogRecord(logRecord);
                // Send receives the whole buffer, including null slots for fields this record did
                // not set; the category name ("AsmAuditDP" or "AsmAuditCP" from the factory
                // loggers) selects the table.
                _dataTransport.Send(PayloadBuffer.Value, logRecord.CategoryName);
            }
            catch (Exception ex)
            {
                AuditExporterEventSource.Log.EmitErrorEvent(ex);
                AuditDiagnosticsExceptionHandler.SetLastException(ex);
                // Any records after the failing one in this batch are not sent.
                return ExportResult.Failure;
            }
        }

        AuditExporterEventSource.Log.EmitInformationalEvent(
            "Successfully exported Audit LogRecord batch to data transport destination.");

        return ExportResult.Success;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            // Errors thrown while disposing the transport are logged and swallowed, so disposing
            // the exporter still completes.
            try
            {
                (_dataTransport as IDisposable)?.Dispose();
            }
            // File close issues frequently thrown by DataTransports should not interrupt
            catch (Exception ex)
            {
                AuditExporterEventSource.Log.EmitErrorEvent(ex);
            }
        }
    }

    private void SerializeAuditLogRecord(LogRecord logRecord)
    {
        // Uses State when it is a key/value collection and falls back to StateValues otherwise.
        var auditRecordDictionary = logRecord.State as IReadOnlyCollection<KeyValuePair<string, object>> ?? logRecord.StateValues;

        var buffer = PayloadBuffer.Value;
        if (buffer == null)
        {
            buffer = new string[SecurityEventIndexMap.Count];
            PayloadBuffer.Value = buffer;
        }
        else
        {
            // Clearing is required because optional fields (iKey, trace and span ids, optional
            // audit fields) are written only when present; without it the previous record's values
            // would be sent again.
            Array.Clear(buffer, 0, buffer.Length);
        }

        CopyPartAFields(buffer, logRecord);
        CopyAuditRecordFields(buffer, auditRecordDictionary);

        AuditExporterEventSource.Log.EmitInformationalEvent("Audit record has been successfully serialized.");
    }

    private void CopyPartAFields(string[] buffer, LogRecord logRecord)
    {
        byte verIndex = SecurityEventIndexMap[".ver"];
        // If PrepopulatedFields has no ".ver" entry this throws KeyNotFoundException, which Export
        // catches and turns into a failed batch.
        buffer[verIndex] = _auditOptions.PrepopulatedFields[".ver"].ToString();

        byte nameIndex = SecurityEventIndexMap[".name"];
        buffer[nameIndex] = logRecord.CategoryName;

        // times must be UTC, limited to seven decimal points of precision,
        // must finish with 'Z' (which identifies 'O' standard to be UTC)
        byte timeIndex = SecurityEventIndexMap[".time"];
        // On a UTC value, "O" gives seven fractional digits and a trailing Z, for example a time
        // part of 10:15:30.1234567Z.
        buffer[timeIndex] = logRecord.Timestamp.ToUniversalTime().ToString("O");

        // casting this to a string here would create a new instance each time
        // even if the key doesn't exist in the dictionary
        if (_auditOptions.PrepopulatedFields.ContainsKey(".iKey"))
        {
            byte iKeyIndex = SecurityEventIndexMap[".iKey"];
            buffer[iKeyIndex] = _auditOptions.PrepopulatedFields[".iKey"].ToString();
        }

        // Default ids leave their slots null.
        if (logRecord.TraceId != default)
        {
            buffer[SecurityEventIndexMap["dt.traceId"]] = logRecord.TraceId.ToHexString();
        }

        if (logRecord.SpanId != default)
        {
            buffer[SecurityEventIndexMap["dt.spanId"]] = logRecord.SpanId.ToHexString();
        }
    }

    private void CopyAuditRecordFields(string[] buffer, IReadOnlyCollection<KeyValuePair<string, object>> dict)
    {
        foreach (var kvp in dict)
        {
            // "{OriginalFormat}" is the message-template entry that Microsoft.Extensions.Logging
            // adds to the state; it has no column.
            if (kvp.Key != "{OriginalFormat}")
            {
                // Keys are the template placeholder names from AuditRecordSerializer, so
                // "CallerAgent" lands at index 17; a key missing from the map throws
                // KeyNotFoundException and fails the export.
                var mappedIndex = SecurityEventIndexMap[kvp.Key];
                buffer[mappedIndex] = kvp.Value.ToString();
            }
        }
    }

}
