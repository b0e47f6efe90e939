using System.Collections.Generic;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Options shared by every destination; <see cref="AuditOptions" /> adds the audit ones.
/// </summary>
public class ExporterOptions
{
    /// <summary>
    /// Gets or sets the connection string of the destination. When blank, the destination's default
    /// is used.
    /// </summary>
    public string ConnectionString { get; set; }

    /// <summary>
    /// Gets or sets the fields added to every record. The SecurityEvent destination reads the
    /// schema version ".ver" from here.
    /// </summary>
    public IReadOnlyDictionary<string, object> PrepopulatedFields { get; set; } = new Dictionary<string, object>
    {
        [".ver"] = "4.0",
    };
}
