/*
 * String tags for four audit kinds, used as plain text rather than enum values.
 */
namespace OpenTelemetry.Audit.Geneva
{
    internal static class AuditType
    {
        public const string DataPlane = "AsmAuditDP";
        public const string ControlPlane = "AsmAuditCP";
        public const string Heartbeat = "AsmAuditHB";
        public const string Diagnostic = "AsmAuditDG";
    }
}
