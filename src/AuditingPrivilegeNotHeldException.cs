using System;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Thrown when the access token lacks SeAuditPrivilege, which the SecurityEvent destination needs.
/// </summary>
public class AuditingPrivilegeNotHeldException : Exception
{
    public AuditingPrivilegeNotHeldException(string message)
        : base(message)
    {
    }
}
