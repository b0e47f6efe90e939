using Microsoft.Win32.SafeHandles;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// An LSA policy handle, released through LsaClose.
/// </summary>
internal sealed class LocalSecurityAuthorityPolicySafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public LocalSecurityAuthorityPolicySafeHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle() => NativeMethods.LsaClose(handle) == 0;
}
