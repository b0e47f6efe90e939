using System.Collections.Generic;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// An audit record, checked by <see cref="AuditRecordValidator" /> and logged by
/// <see cref="AuditLoggerExtensions.LogAudit" />.
/// </summary>
public class AuditRecord
{
    public string OperationName { get; set; }

    public ICollection<OperationCategory> OperationCategories { get; set; }

    /// <summary>
    /// Required when OperationCategories contains <see cref="OperationCategory.Other" />.
    /// </summary>
    public string OperationCategoryDescription { get; set; }

    public OperationResult OperationResult { get; set; }

    public OperationType OperationType { get; set; }

    /// <summary>
    /// Required when OperationResult is <see cref="OperationResult.Failure" />.
    /// </summary>
    public string OperationResultDescription { get; set; }

    public string OperationAccessLevel { get; set; }

    public IDictionary<CallerIdentityType, ICollection<CallerIdentityEntry>> CallerIdentities { get; set; }

    public string CallerIpAddress { get; set; }

    public ICollection<string> CallerAccessLevels { get; set; }

    public string CallerAgent { get; set; }

    /// <summary>
    /// Target resources keyed by resource type.
    /// </summary>
    public IDictionary<string, ICollection<TargetResourceEntry>> TargetResources { get; set; }

    public IDictionary<string, object> CustomData { get; set; }
}
