// Stand-in for the logging extension of the Geneva exporter package, which is not served here.
using System;
using OpenTelemetry.Logs;

namespace OpenTelemetry.Exporter.Geneva;

public static class GenevaLoggingExtensions
{
    public static OpenTelemetryLoggerOptions AddGenevaLogExporter(this OpenTelemetryLoggerOptions options, Action<GenevaExporterOptions> configure)
    {
        var exporterOptions = new GenevaExporterOptions();
        configure?.Invoke(exporterOptions);
        return options.AddProcessor(new SimpleLogRecordExportProcessor(new GenevaLogExporter(exporterOptions)));
    }
}
