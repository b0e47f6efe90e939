using System.Text.Json.Serialization;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// One resource that the operation targeted.
/// </summary>
public class TargetResourceEntry
{
    [JsonPropertyName(AuditRecordPropertyNames.TargetResourceName)]
    public string Name { get; set; }
}
