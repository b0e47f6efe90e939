/*
 * Implements the native-dependency interface by calling NativeMethods declarations and converting
 * their results. For the Boolean-returning Win32 calls, it checks the result, captures the last
 * Win32 error immediately, disposes any handle the failed call produced, and passes the code to
 * AuditDiagnosticsExceptionHandler.EmitAndThrow. The LSA methods instead return status codes
 * untouched and copy native arrays into managed structures, releasing LSA-allocated buffers where
 * the method frees them itself.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OpenTelemetry.Audit.Geneva
{
    /// <inheritdoc />
    internal sealed class Win32NativeDependencyWrapper : IWin32NativeDependencyWrapper
    {
        /// <inheritdoc />
        public void RegisterSecurityEventSource(string eventSourceName, out SecurityEventProviderSafeHandle providerHandle)
        {
            if (!NativeMethods.AuthzRegisterSecurityEventSource(0, eventSourceName, out providerHandle))
            {
                // The error code is read before the handle is disposed, so the cleanup call cannot
                // overwrite it.
                int lastWin32Error = Marshal.GetLastWin32Error();

                // A failed call may still leave a non-null handle; disposing a valid one here
                // keeps it from leaking, since the caller gets an exception instead.
                if (providerHandle != null && !providerHandle.IsInvalid)
                {
                    providerHandle.Dispose();
                }

                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public void ReportSecurityEventFromParams(SecurityEventProviderSafeHandle providerHandle, uint auditId, byte[] securityIdentifier, Win32DataTypes.AUDIT_PARAMS auditParams)
        {
            if (!NativeMethods.AuthzReportSecurityEventFromParams(0, providerHandle, auditId, securityIdentifier, ref auditParams))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public int InstallSecurityEventSource(Win32DataTypes.AUTHZ_SOURCE_SCHEMA_REGISTRATION registration)
        {
            if (!NativeMethods.AuthzInstallSecurityEventSource(0, ref registration))
            {
                // Throws Win32Exception directly rather than going through EmitAndThrow.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Success returns zero; failure never reaches this line.
            return 0;
        }

        /// <inheritdoc />
        public int UninstallSecurityEventSource(string eventSourceName)
        {
            if (!NativeMethods.AuthzUninstallSecurityEventSource(0, eventSourceName))
            {
                // Failure is reported as the error code, leaving the caller to decide whether it
                // matters.
                return Marshal.GetLastWin32Error();
            }

            return 0;
        }

        /// <inheritdoc />
        public void LookupPrivilegeValue(string systemName, string name, ref Win32DataTypes.LUID luid)
        {
            if (!NativeMethods.LookupPrivilegeValue(systemName, name, ref luid))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public void AdjustTokenPrivileges(AccessTokenSafeHandle tokenHandle, bool disableAllPrivileges, ref Win32DataTypes.TOKEN_PRIVILEGE newState, uint bufferLength, out Win32DataTypes.TOKEN_PRIVILEGE previousState, out uint returnLength)
        {
            // The Win32 call can report success while still setting ERROR_NOT_ALL_ASSIGNED when
            // the token lacks a requested privilege, so the last error is read regardless of the
            // Boolean result.
            bool adjustTokenPrivilegesResult = NativeMethods.AdjustTokenPrivileges(tokenHandle, disableAllPrivileges, ref newState, bufferLength, out previousState, out returnLength);
            int lastWin32Error = Marshal.GetLastWin32Error();
            // This check comes first, so a missing privilege raises
            // AuditingPrivilegeNotHeldException even when the call returned true; other errors
            // throw only if the call failed.
            if (lastWin32Error == NativeResultCodes.ERROR_NOT_ALL_ASSIGNED)
            {
                AuditDiagnosticsExceptionHandler.EmitAndThrow<AuditingPrivilegeNotHeldException>("SEAuditPrivilege doesn't exist on the access token of identity. Run ConfigureForAuditing tool to fix that.");
            }
            else if (!adjustTokenPrivilegesResult)
            {
                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public void RevertToSelf()
        {
            // Ends any impersonation on the current thread; failure is raised as Win32Exception.
            if (!NativeMethods.RevertToSelf())
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public nint GetCurrentThread() => NativeMethods.GetCurrentThread();

        /// <inheritdoc />
        public void OpenProcessToken(nint processToken, Win32DataTypes.TokenAccessLevels desiredAccess, out AccessTokenSafeHandle tokenHandle)
        {
            if (!NativeMethods.OpenProcessToken(processToken, desiredAccess, out tokenHandle))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (tokenHandle != null && !tokenHandle.IsInvalid)
                {
                    tokenHandle.Dispose();
                }

                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public void OpenThreadToken(nint threadToken, Win32DataTypes.TokenAccessLevels desiredAccess, bool openAsSelf, out AccessTokenSafeHandle tokenHandle)
        {
            if (!NativeMethods.OpenThreadToken(threadToken, desiredAccess, openAsSelf, out tokenHandle))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (tokenHandle != null && !tokenHandle.IsInvalid)
                {
                    tokenHandle.Dispose();
                }

                // ERROR_NO_TOKEN means the thread is not impersonating; this is treated as a
                // normal outcome, returning a null handle instead of throwing.
                if (lastWin32Error == NativeResultCodes.ERROR_NO_TOKEN)
                {
                    // Replaces the failed call's handle with null, so the caller never receives
                    // that handle.
                    tokenHandle = default;
                    return;
                }

                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public nint GetCurrentProcess() => NativeMethods.GetCurrentProcess();

        /// <inheritdoc />
        public void DuplicateTokenEx(AccessTokenSafeHandle existingToken, Win32DataTypes.TokenAccessLevels desiredAccess, nint tokenAttributes, Win32DataTypes.SecurityImpersonationLevel impersonationLevel, Win32DataTypes.TokenType tokenType, out AccessTokenSafeHandle newToken)
        {
            // Creates a copy of existingToken with the requested access, impersonation level and
            // token type; on failure any partial handle is disposed and the error raised.
            if (!NativeMethods.DuplicateTokenEx(existingToken, desiredAccess, tokenAttributes, impersonationLevel, tokenType, out newToken))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();

                if (newToken != null && !newToken.IsInvalid)
                {
                    newToken.Dispose();
                }

                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public void SetThreadToken(nint thread, AccessTokenSafeHandle token)
        {
            // Assigns the token to the given thread, which is how impersonation is applied.
            if (!NativeMethods.SetThreadToken(thread, token))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }
        }

        /// <inheritdoc />
        public uint LsaOpenPolicy(Win32DataTypes.LSA_UNICODE_STRING[] systemName, Win32DataTypes.LSA_OBJECT_ATTRIBUTES objectAttributes, int accessMask, out LocalSecurityAuthorityPolicySafeHandle policyHandle)
        {
            // Returns the raw status; convert non-zero values with LsaNtStatusToWinError before
            // treating them as Win32 errors.
            return NativeMethods.LsaOpenPolicy(ref systemName, ref objectAttributes, accessMask, out policyHandle);
        }

        /// <inheritdoc />
        public uint LsaAddAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint securityIdentifier, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights)
        {
            // The status is returned unchanged, and no exception is raised on failure.
            return NativeMethods.LsaAddAccountRights(policyHandle, securityIdentifier, userRights, countOfRights);
        }

        /// <inheritdoc />
        public uint LsaRemoveAccountRights(LocalSecurityAuthorityPolicySafeHandle policyHandle, nint securityIdentifier, bool allRights, Win32DataTypes.LSA_UNICODE_STRING[] userRights, int countOfRights)
        {
            return NativeMethods.LsaRemoveAccountRights(policyHandle, securityIdentifier, allRights, userRights, countOfRights);
        }

        /// <inheritdoc />
        public uint LsaEnumerateAccountsWithUserRight(LocalSecurityAuthorityPolicySafeHandle policyHandle, Win32DataTypes.LSA_UNICODE_STRING[] userRights, out SecurityIdentifierWrapper[] sids, out int countReturned)
        {
            // Set before the call so sids stays null whenever the status is non-zero.
            sids = null;
            uint lsaEnumerateAccountsWithUserRightResult = NativeMethods.LsaEnumerateAccountsWithUserRight(policyHandle, userRights, out nint enumerationBuffer, out countReturned);

            if (lsaEnumerateAccountsWithUserRightResult == 0)
            {
                // The buffer holds countReturned LSA_ENUMERATION_INFORMATION entries back to back.
                // With an entry size of s and a count of three, reads happen at buffer, buffer+s
                // and buffer+2s.
                sids = new SecurityIdentifierWrapper[countReturned];
                nint lsaEnumerationInfoCurrent = enumerationBuffer;

                for (var index = 0; index < countReturned; index++)
                {
                    var enumerationInfo = (Win32DataTypes.LSA_ENUMERATION_INFORMATION)Marshal.PtrToStructure(lsaEnumerationInfoCurrent, typeof(Win32DataTypes.LSA_ENUMERATION_INFORMATION));
                    lsaEnumerationInfoCurrent += Marshal.SizeOf(typeof(Win32DataTypes.LSA_ENUMERATION_INFORMATION));
                    // The wrapper keeps the SID pointer from the native buffer, not a copy of the
                    // SID, and this method does not free that buffer.
                    sids[index] = new SecurityIdentifierWrapper(enumerationInfo.SecurityIdentifier);
                }
            }

            return lsaEnumerateAccountsWithUserRightResult;
        }

        /// <inheritdoc />
        public uint LsaLookupSids(LocalSecurityAuthorityPolicySafeHandle policyHandle, int count, nint securityIdentifiers, out Win32DataTypes.LSA_TRUST_INFORMATION[] lsaDomainList, out Win32DataTypes.LSA_TRANSLATED_NAME[] lsaTranslatedNameList)
        {
            // Initialized to zero so the finally block can tell which buffers the native call
            // actually allocated.
            nint referencedDomainsPtr = default;
            nint namesPtr = default;

            try
            {
                uint lsaLookupSidsResult = NativeMethods.LsaLookupSids(policyHandle, count, securityIdentifiers, out referencedDomainsPtr, out namesPtr);
                // Both out parameters are assigned on every normal return and stay null when the
                // status is non-zero.
                lsaDomainList = null;
                lsaTranslatedNameList = null;

                if (lsaLookupSidsResult == 0)
                {
                    // The domain list header is read once; its Domains pointer is the base of an
                    // array indexed by each name's DomainIndex.
                    var lsaReferencedDomainList = (Win32DataTypes.LSA_REFERENCED_DOMAIN_LIST)Marshal.PtrToStructure(referencedDomainsPtr, typeof(Win32DataTypes.LSA_REFERENCED_DOMAIN_LIST));
                    // Both output arrays have count entries, one per input SID, in the same order.
                    lsaTranslatedNameList = new Win32DataTypes.LSA_TRANSLATED_NAME[count];
                    lsaDomainList = new Win32DataTypes.LSA_TRUST_INFORMATION[count];

                    nint lsaTranslatedNameCurrent = namesPtr;
                    for (var index = 0; index < count; index++)
                    {
                        lsaTranslatedNameList[index] = (Win32DataTypes.LSA_TRANSLATED_NAME)Marshal.PtrToStructure(
                            lsaTranslatedNameCurrent,
                            typeof(Win32DataTypes.LSA_TRANSLATED_NAME));
                        lsaTranslatedNameCurrent += Marshal.SizeOf(typeof(Win32DataTypes.LSA_TRANSLATED_NAME));

                        // A negative DomainIndex means the name has no domain entry.
                        if (lsaTranslatedNameList[index].DomainIndex >= 0)
                        {
                            // The entry address is the base plus index times entry size; for
                            // DomainIndex 2 it is Domains + 2 *
                            // Marshal.SizeOf(LSA_TRUST_INFORMATION).
                            nint lsaTrustInformationCurrent = lsaReferencedDomainList.Domains + (Marshal.SizeOf(typeof(Win32DataTypes.LSA_TRUST_INFORMATION)) * lsaTranslatedNameList[index].DomainIndex);
                            lsaDomainList[index] = (Win32DataTypes.LSA_TRUST_INFORMATION)Marshal.PtrToStructure(
                                lsaTrustInformationCurrent,
                                typeof(Win32DataTypes.LSA_TRUST_INFORMATION));
                        }
                        else
                        {
                            // Fills a placeholder with an empty, zero-length domain name, so each
                            // index of lsaDomainList holds a usable entry.
                            lsaDomainList[index] = default;
                            lsaDomainList[index].DomainName = default;
                            lsaDomainList[index].DomainName.Buffer = string.Empty;
                            lsaDomainList[index].DomainName.Length = 0;
                        }
                    }
                }

                return lsaLookupSidsResult;
            }
            finally
            {
                // Runs after the structures have been copied out, and also when marshaling throws,
                // so both LSA buffers are released on every path.
                if (referencedDomainsPtr != IntPtr.Zero)
                {
                    this.LsaFreeMemory(referencedDomainsPtr);
                    referencedDomainsPtr = IntPtr.Zero;
                }

                if (namesPtr != IntPtr.Zero)
                {
                    this.LsaFreeMemory(namesPtr);
                    namesPtr = IntPtr.Zero;
                }
            }
        }

        /// <inheritdoc />
        public int LsaLookupNames2(LocalSecurityAuthorityPolicySafeHandle policyHandle, uint flags, uint count, Win32DataTypes.LSA_UNICODE_STRING[] names, out nint referencedDomains, out SecurityIdentifierWrapper sid)
        {
            // The initial zero value is overwritten only when the lookup succeeds.
            var lsaTranslatedSid = new Win32DataTypes.LSA_TRANSLATED_SID2();
            lsaTranslatedSid.SecurityIdentifier = IntPtr.Zero;

            // referencedDomains is handed to the caller unchanged and is not freed here.
            int lsaLookupNames2Result = NativeMethods.LsaLookupNames2(policyHandle, flags, count, names, out referencedDomains, out nint sids);

            sid = null;
            if (lsaLookupNames2Result == 0)
            {
                // Only the first LSA_TRANSLATED_SID2 is read, so with a count greater than one the
                // remaining translations are ignored.
                lsaTranslatedSid = (Win32DataTypes.LSA_TRANSLATED_SID2)Marshal.PtrToStructure(sids, typeof(Win32DataTypes.LSA_TRANSLATED_SID2));
                sid = new SecurityIdentifierWrapper(lsaTranslatedSid.SecurityIdentifier);
            }

            return lsaLookupNames2Result;
        }

        /// <inheritdoc />
        public int LsaNtStatusToWinError(int ntstatus)
        {
            // Converts a status returned by the Lsa methods into a Win32 error code.
            return NativeMethods.LsaNtStatusToWinError(ntstatus);
        }

        /// <inheritdoc />
        public int LsaFreeMemory(nint buffer)
        {
            // Releases memory allocated by an LSA call; LsaLookupSids uses it for both of its
            // buffers.
            return NativeMethods.LsaFreeMemory(buffer);
        }

        /// <inheritdoc />
        public SecurityIdentifierWrapper ConvertStringSidToSid(string stringSid)
        {
            // On success, ptrSid points to a native SID that the returned wrapper refers to; this
            // method does not release it.
            if (!NativeMethods.ConvertStringSidToSid(stringSid, out nint ptrSid))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();

                // A failed conversion may still leave a pointer, so it is freed before the error
                // is raised.
                if (ptrSid != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrSid);
                }

                AuditDiagnosticsExceptionHandler.EmitAndThrow<Win32Exception>(lastWin32Error);
            }

            return new SecurityIdentifierWrapper(ptrSid);
        }
    }
}
