/*
 * Central set of property-name strings for audit record fields, covering the operation, caller,
 * target resource and custom data, so every reference to a field uses one spelling.
 */
namespace OpenTelemetry.Audit.Geneva
{
    internal static class AuditRecordPropertyNames
    {
        /// <summary>
        /// Each constant's value equals its own identifier, so renaming a constant without changing
        /// its string keeps the emitted key unchanged.
        /// </summary>
        internal const string OperationName = "OperationName";
        internal const string OperationCategories = "OperationCategories";
        internal const string OperationCategoryDescription = "OperationCategoryDescription";
        internal const string OperationResult = "OperationResult";
        internal const string OperationType = "OperationType";
        internal const string OperationResultDescription = "OperationResultDescription";
        internal const string OperationAccessLevel = "OperationAccessLevel";
        internal const string CallerIdentities = "CallerIdentities";
        internal const string CallerIpAddress = "CallerIpAddress";
        internal const string CallerAccessLevels = "CallerAccessLevels";
        internal const string CallerAgent = "CallerAgent";
        internal const string TargetResources = "TargetResources";
        internal const string TargetResourceName = "TargetResourceName";
        internal const string CustomData = "CustomData";
    }
}
