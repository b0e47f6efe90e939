namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Exports each item at once, on the thread that logged it, so an export error can be read back by
/// that thread.
/// </summary>
internal class ReentrantExportProcessor<T> : BaseExportProcessor<T>
    where T : class
{
    public ReentrantExportProcessor(BaseExporter<T> exporter)
        : base(exporter)
    {
    }

    protected override void OnExport(T data)
    {
        exporter.Export(new Batch<T>(new[] { data }, 1));
    }
}
