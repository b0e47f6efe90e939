/*
 * Interface over the Win32 calls used for auditing: registering and reporting security events,
 * installing event sources, adjusting token privileges and impersonation, and managing or looking
 * up accounts through the Local Security Authority. Its shown implementation turns most failures
 * into exceptions, while the LSA methods hand back raw status codes for the caller to check.
 */
using System;

namespace OpenTelemetry.Audit.Geneva
{
    internal interface IWin32NativeDependencyWrapper
    {
        void RegisterSecurityEventSource(string eventSourceName, out SecurityEventProviderSafeHandle providerHandle);

        void ReportSecurityEventFromParams(SecurityEventProviderSafeHandle providerHandle, uint auditId, byte[] securityIdentifier, Win32DataTypes.AUDIT_PARAMS auditParams);

        int InstallSecurityEventSource(Win32DataTypes.AUTHZ_SOURCE_SCHEMA_REGISTRATION registration);

        /// <summary>
        /// Unlike install, this returns the Win32 error code on failure instead of throwing; zero
        /// means success.
        /// </summary>
        int UninstallSecurityEventSource(string eventSourceName);

        void LookupPrivilegeValue(string systemName, string name, ref Win32DataTypes.LUID luid);

        void AdjustTokenPrivileges(AccessTokenSafeHandle tokenHandle, bool disableAllPrivileges, ref Win32DataTypes.TOKEN_PRIVILEGE newState, uint bufferLength, out Win32DataTypes.TOKEN_PRIVILEGE previousState, out uint returnLength);

        void RevertToSelf();

        nint GetCurrentThread();

        void OpenProcessToken(nint processToken, Win32DataTypes.TokenAccessLevels desiredAccess, out AccessTokenSafeHandle tokenHandle);

        /// <summary>
        /// When the thread has no token, the implementation returns a null handle instead of
        /// throwing, so callers must check it.
        /// </summary>
        void OpenThreadToken(nint threadToken, Win32DataTypes.TokenAccessLevels desiredAccess, bool openAsSelf, out AccessTokenSafeHandle tokenHandle);

        nint GetCurrentProcess();

        void DuplicateTokenEx(AccessTokenSafeHandle existingToken, Win32DataTypes.TokenAccessLevels desiredAccess, nint tokenAttributes, Win32DataTypes.SecurityImpersonationLevel impersonationLevel, Win32DataTypes.TokenType tokenType, out AccessTokenSafeHandle newToken);

        void SetThreadToken(nint thread, AccessTokenSafeHandle token);

        /// <summary>
        /// The Lsa methods return status values unchanged; LsaNtStatusToWinError converts them to
        /// Win32 codes.
        /// </summary>
        uint LsaOpenPolicy(Win32DataTypes.LSA_UNICODE_STRING[] systemName, Win32DataTypes.LSA_OBJECT_ATTRIBUTES objectAttributes, int accessMask, out LocalSecurityAuthorityPolicySafeHandle policyHandle);

        uint LsaAddAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint securityIdentifier, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights);

        uint LsaRemoveAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint securityIdentifier, bool allRights, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights);

        /// <summary>
        /// On success sids holds one wrapper per returned account, each pointing into native memory
        /// from the enumeration; on failure sids is null.
        /// </summary>
        uint LsaEnumerateAccountsWithUserRight(LocalSecurityAuthorityPolicySafeHandle policyHandle, Win32DataTypes.LSA_UNICODE_STRING[] userRights, out SecurityIdentifierWrapper[] sids, out int countReturned);

        uint LsaLookupSids(LocalSecurityAuthorityPolicySafeHandle policyHandle, int count, nint securityIdentifiers, out Win32DataTypes.LSA_TRUST_INFORMATION[] domainList, out Win32DataTypes.LSA_TRANSLATED_NAME[] nameList);

        /// <summary>
        /// Only the first translated SID is read back, so the result describes the first name.
        /// </summary>
        int LsaLookupNames2(LocalSecurityAuthorityPolicySafeHandle policyHandle, uint flags, uint count, Win32DataTypes.LSA_UNICODE_STRING[] names, out nint referencedDomains, out SecurityIdentifierWrapper sid);

        int LsaNtStatusToWinError(int ntstatus);

        int LsaFreeMemory(nint buffer);

        SecurityIdentifierWrapper ConvertStringSidToSid(string stringSid);
    }
}
