// Stand-in for the options of the Geneva exporter package, which is not served here: only the
// members that the audit library sets.
using System.Collections.Generic;

namespace OpenTelemetry.Exporter.Geneva;

public class GenevaExporterOptions
{
    /// <summary>
    /// "Endpoint=unix:PATH" writes to a Unix domain socket; "EtwSession=NAME" to the EventSource NAME.
    /// </summary>
    public string ConnectionString { get; set; }

    /// <summary>
    /// Logger category name to table name. Records of other categories are not sent.
    /// </summary>
    public IReadOnlyDictionary<string, string> TableNameMappings { get; set; }

    /// <summary>
    /// Fields written into every record.
    /// </summary>
    public IReadOnlyDictionary<string, object> PrepopulatedFields { get; set; } = new Dictionary<string, object>();
}
