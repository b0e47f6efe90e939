using Microsoft.Win32.SafeHandles;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// An access token handle, closed through CloseHandle.
/// </summary>
internal sealed class AccessTokenSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public AccessTokenSafeHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle() => NativeMethods.CloseHandle(handle);
}
