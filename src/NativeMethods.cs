/*
 * Declares the P/Invoke signatures for the Authz, advapi32 and kernel32 calls the library makes.
 * These calls register a Windows security event source and report to it, enable privileges on
 * thread and process tokens, and read and change LSA account rights. SetLastError = true lets a
 * caller read the Win32 error through Marshal.GetLastWin32Error after a false return. Token, LSA
 * policy and event-source handles come back as safe handle types, and each type's ReleaseHandle
 * calls the matching close function declared here.
 */
using System.Runtime.InteropServices;

namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// Win32 entry points behind <see cref="Win32NativeDependencyWrapper" />. Library names carry no
    /// extension; Windows adds ".dll".
    /// </summary>
    internal static class NativeMethods
    {
        private const string Advapi32 = "advapi32";
        private const string Authz = "authz";
        private const string Kernel32 = "kernel32";

        /// <summary>
        /// CharSet.Unicode marshals eventSourceName as UTF-16. On success the out handle is a
        /// SecurityEventProviderSafeHandle, which unregisters the source when it is released.
        /// </summary>
        [DllImport(Authz, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool AuthzRegisterSecurityEventSource(uint flags, string eventSourceName, out SecurityEventProviderSafeHandle eventProvider);

        /// <summary>
        /// The handle goes by reference because the native function takes a pointer to it;
        /// SecurityEventProviderSafeHandle.ReleaseHandle passes its own handle field here.
        /// </summary>
        [DllImport(Authz, SetLastError = true)]
        internal static extern bool AuthzUnregisterSecurityEventSource(uint flags, ref nint eventProvider);

        /// <summary>
        /// A null byte[] marshals as a null SID pointer, which is what
        /// SecurityEventDataTransport.Send passes. auditParams is passed by reference, and its
        /// Parameters field points at an AUDIT_PARAM array in unmanaged memory.
        /// </summary>
        [DllImport(Authz, SetLastError = true)]
        internal static extern bool AuthzReportSecurityEventFromParams(uint flags, SecurityEventProviderSafeHandle eventProvider, uint auditId, byte[] securityIdentifier, ref Win32DataTypes.AUDIT_PARAMS auditParams);

        [DllImport(Authz, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool AuthzInstallSecurityEventSource(uint flags, ref Win32DataTypes.AUTHZ_SOURCE_SCHEMA_REGISTRATION registration);

        [DllImport(Authz, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool AuthzUninstallSecurityEventSource(uint flags, string eventSourceName);

        /// <summary>
        /// A null systemName looks the privilege up on the local system; the result is written into
        /// luid.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LookupPrivilegeValue(string systemName, string name, ref Win32DataTypes.LUID luid);

        /// <summary>
        /// This call can return true while leaving a privilege unassigned; the last error then
        /// reads ERROR_NOT_ALL_ASSIGNED.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(AccessTokenSafeHandle tokenHandle, bool disableAllPrivileges, ref Win32DataTypes.TOKEN_PRIVILEGE newState, uint bufferLength, out Win32DataTypes.TOKEN_PRIVILEGE previousState, out uint returnLength);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool RevertToSelf();

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool OpenProcessToken(nint processHandle, Win32DataTypes.TokenAccessLevels desiredAccess, out AccessTokenSafeHandle tokenHandle);

        /// <summary>
        /// When the thread is not impersonating there is no thread token, and the call fails with
        /// ERROR_NO_TOKEN. openAsSelf true checks access against the process's security context.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool OpenThreadToken(nint threadHandle, Win32DataTypes.TokenAccessLevels desiredAccess, bool openAsSelf, out AccessTokenSafeHandle tokenHandle);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool DuplicateTokenEx(AccessTokenSafeHandle existingToken, Win32DataTypes.TokenAccessLevels desiredAccess, nint tokenAttributes, Win32DataTypes.SecurityImpersonationLevel impersonationLevel, Win32DataTypes.TokenType tokenType, out AccessTokenSafeHandle newToken);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern bool SetThreadToken(nint thread, AccessTokenSafeHandle token);

        /// <summary>
        /// The SID comes back as a raw pointer rather than a safe handle, so the caller owns
        /// freeing it.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool ConvertStringSidToSid(string stringSid, out nint sid);

        /// <summary>
        /// The Lsa functions return an NTSTATUS, not a Win32 error; LsaNtStatusToWinError converts
        /// a nonzero result.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaOpenPolicy(ref Win32DataTypes.LSA_UNICODE_STRING[] systemName, ref Win32DataTypes.LSA_OBJECT_ATTRIBUTES objectAttributes, int accessMask, out LocalSecurityAuthorityPolicySafeHandle policyHandle);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaAddAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint accountSid, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaRemoveAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint accountSid, bool allRights, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights);

        /// <summary>
        /// The buffer comes from LSA and must be released with LsaFreeMemory, as must the
        /// referencedDomains and names or sids buffers below.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaEnumerateAccountsWithUserRight(LocalSecurityAuthorityPolicySafeHandle policyHandle, Win32DataTypes.LSA_UNICODE_STRING[] userRight, out nint buffer, out int countReturned);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaLookupSids(LocalSecurityAuthorityPolicySafeHandle policyHandle, int count, nint sids, out nint referencedDomains, out nint names);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern int LsaLookupNames2(LocalSecurityAuthorityPolicySafeHandle policyHandle, uint flags, uint count, Win32DataTypes.LSA_UNICODE_STRING[] names, out nint referencedDomains, out nint sids);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern int LsaNtStatusToWinError(int status);

        [DllImport(Advapi32, SetLastError = true)]
        internal static extern int LsaFreeMemory(nint buffer);

        /// <summary>
        /// LocalSecurityAuthorityPolicySafeHandle treats a zero status as a successful release.
        /// </summary>
        [DllImport(Advapi32, SetLastError = true)]
        internal static extern uint LsaClose(nint policyHandle);

        /// <summary>
        /// Returns a pseudo handle that is valid only on the calling thread and needs no
        /// CloseHandle.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern nint GetCurrentThread();

        /// <summary>
        /// Returns a pseudo handle for the current process that needs no closing.
        /// </summary>
        [DllImport(Kernel32, SetLastError = true)]
        internal static extern nint GetCurrentProcess();

        [DllImport(Kernel32, SetLastError = true)]
        internal static extern bool CloseHandle(nint handle);
    }
}
