// Stand-in for the log exporter of the Geneva exporter package, which is not served here. It
// writes each record whose category TableNameMappings maps as one JSON line to the Unix domain
// socket that the connection string names: the table name, the time, the prepopulated fields and
// the record's attributes.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Exporter.Geneva;

internal sealed class GenevaLogExporter : BaseExporter<LogRecord>
{
    private const string UnixEndpointPrefix = "unix:";

    private static readonly JsonWriterOptions WriterOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly GenevaExporterOptions options;
    private readonly string socketPath;
    private Socket socket;

    public GenevaLogExporter(GenevaExporterOptions options)
    {
        this.options = options;
        var settings = (options.ConnectionString ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .ToDictionary(pair => pair[0].Trim(), pair => pair.Length > 1 ? pair[1].Trim() : string.Empty);

        if (!settings.TryGetValue("Endpoint", out var endpoint) || !endpoint.StartsWith(UnixEndpointPrefix, StringComparison.Ordinal))
        {
            throw new ArgumentException($"Unsupported connection string: {options.ConnectionString}");
        }

        this.socketPath = endpoint.Substring(UnixEndpointPrefix.Length);
    }

    public override ExportResult Export(in Batch<LogRecord> batch)
    {
        foreach (var record in batch)
        {
            if (!this.options.TableNameMappings.TryGetValue(record.CategoryName, out var tableName))
            {
                continue;
            }

            try
            {
                if (this.socket == null)
                {
                    this.socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                    this.socket.Connect(new UnixDomainSocketEndPoint(this.socketPath));
                }

                this.socket.Send(this.Serialize(record, tableName));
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

    private ReadOnlySpan<byte> Serialize(LogRecord record, string tableName)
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

        buffer.Write("\n"u8);
        return buffer.WrittenSpan;
    }
}
