/*
 * Holds schema field names as strings equal to their own identifiers, such as Reserved ==
 * "Reserved".
 */
namespace OpenTelemetry.Audit.Geneva;

internal static class AuditSchema
{
    /// <summary>
    /// Used as the key of the reserved index 0 column in the exporter's column map.
    /// </summary>
    internal static readonly string Reserved = nameof(Reserved);
    internal static readonly string Properties = nameof(Properties);
    /// <summary>
    /// Used as the prepopulated-field key in the ETW default options.
    /// </summary>
    internal static readonly string AssetIdentity = nameof(AssetIdentity);
    internal static readonly string AuditVersion = nameof(AuditVersion);
    internal static readonly string OsVersion = nameof(OsVersion);
    internal static readonly string Language = nameof(Language);
    internal static readonly string Destination = nameof(Destination);
    internal static readonly string ShimVersion = nameof(ShimVersion);
    internal static readonly string Service = nameof(Service);
}
