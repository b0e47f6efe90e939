namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// One identity of the caller; its format is checked by the <see cref="CallerIdentityType" /> it is
/// listed under.
/// </summary>
public class CallerIdentityEntry
{
    public string Identity { get; set; }

    /// <summary>
    /// Required when the type is <see cref="CallerIdentityType.Other" />.
    /// </summary>
    public string Description { get; set; }
}
