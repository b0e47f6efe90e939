// Stand-in for the log exporter of the Geneva exporter package, which is not served here. It
// writes each record whose category TableNameMappings maps as one JSON line: the table name, the
// time, the prepopulated fields and the record's attributes. "Endpoint=unix:PATH" sends the line to
// that Unix domain socket; "EtwSession=NAME" writes it as one event, named after the table, of the
// EventSource NAME, which here reaches in-process EventListeners.
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Exporter.Geneva;

internal sealed class GenevaLogExporter : BaseExporter<LogRecord>
{
    private const string UnixEndpointPrefix = "unix:";

    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// One EventSource per session name for the process, shared by the exporters that name it, as
    /// two live EventSources may not share a name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, EventSource> EtwSessions = new();

    private readonly GenevaExporterOptions options;
    private readonly string socketPath;
    private readonly EventSource etwSession;
    private Socket socket;

    public GenevaLogExporter(GenevaExporterOptions options)
    {
        this.options = options;
        var settings = (options.ConnectionString ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : string.Empty);

        if (settings.TryGetValue("EtwSession", out var session))
        {
            this.etwSession = EtwSessions.GetOrAdd(session, name => new EventSource(name));
        }
        else if (settings.TryGetValue("Endpoint", out var endpoint) && endpoint.StartsWith(UnixEndpointPrefix, StringComparison.Ordinal))
        {
            this.socketPath = endpoint.Substring(UnixEndpointPrefix.Length);
        }
        else
        {
            throw new ArgumentException($"Unsupported connection string: {options.ConnectionString}");
        }
    }

    public override ExportResult Export(in Batch<LogRecord> batch)
    {
        foreach (var record in batch)
        {
            if (!this.options.TableNameMappings.TryGetValue(record.CategoryName, out var tableName))
            {
                continue;
            }

            var line = this.Serialize(record, tableName);
            if (this.etwSession != null)
            {
                this.etwSession.Write(tableName, new { Record = Encoding.UTF8.GetString(line.WrittenSpan) });
                continue;
            }

            line.Write("\n"u8);
            try
            {
                if (this.socket == null)
                {
                    this.socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    this.socket.Connect(new UnixDomainSocketEndPoint(this.socketPath));
                }

                this.socket.Send(line.WrittenSpan);
            }
            catch (SocketException)
            {
                // The next record connects again.
                this.socket?.Dispose();
                this.socket = null;
                return ExportResult.Failure;
            }
        }

        return ExportResult.Success;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.socket?.Dispose();
        }

        base.Dispose(disposing);
    }

    private ArrayBufferWriter<byte> Serialize(LogRecord record, string tableName)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString(".name", tableName);
            writer.WriteString(".time", record.Timestamp.ToUniversalTime().ToString("O"));
            foreach (var field in this.options.PrepopulatedFields)
            {
                writer.WriteString(field.Key, field.Value?.ToString());
            }

            foreach (var attribute in record.Attributes ?? [])
            {
                if (attribute.Key != "{OriginalFormat}")
                {
                    writer.WriteString(attribute.Key, attribute.Value?.ToString());
                }
            }

            writer.WriteEndObject();
        }

        return buffer;
    }
}
