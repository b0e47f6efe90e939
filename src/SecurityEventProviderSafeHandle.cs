using Microsoft.Win32.SafeHandles;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// A registered security event source, released through AuthzUnregisterSecurityEventSource.
/// </summary>
internal sealed class SecurityEventProviderSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SecurityEventProviderSafeHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle() => NativeMethods.AuthzUnregisterSecurityEventSource(0, ref handle);
}
