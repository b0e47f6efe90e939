/*
 * Declares the Win32 structures and enumerations that NativeMethods passes to native code.
 * Sequential layout keeps the fields in declared order, so the marshaler produces the native
 * layout. Changing the order, type or width of a field makes the API read the wrong bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace OpenTelemetry.Audit.Geneva
{
    /// <summary>
    /// Win32 structures and enumerations, laid out as in the Windows SDK.
    /// </summary>
    internal static class Win32DataTypes
    {
        internal const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        /// <summary>
        /// The values combine with |. EnableAuditPrivilege asks for Query | AdjustPrivileges, which
        /// is 0x0008 | 0x0020 = 0x0028.
        /// </summary>
        [Flags]
        internal enum TokenAccessLevels : uint
        {
            Duplicate = 0x0002,
            Impersonate = 0x0004,
            Query = 0x0008,
            AdjustPrivileges = 0x0020,
        }

        internal enum SecurityImpersonationLevel
        {
            Anonymous = 0,
            Identification = 1,
            Impersonation = 2,
            Delegation = 3,
        }

        internal enum TokenType
        {
            TokenPrimary = 1,
            TokenImpersonation = 2,
        }

        /// <summary>
        /// SecurityEventDataTransport.Send sets Type to APT_String on every parameter and puts the
        /// UTF-16 string pointer in Data0.
        /// </summary>
        internal enum AUDIT_PARAM_TYPE
        {
            APT_None = 1,
            APT_String = 2,
        }

        /// <summary>
        /// A 64-bit locally unique identifier held as two 32-bit halves; LookupPrivilegeValue fills
        /// it in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// TOKEN_PRIVILEGES holding one LUID_AND_ATTRIBUTES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct TOKEN_PRIVILEGE
        {
            /// <summary>
            /// Must stay 1, because the struct holds exactly one LUID and attributes pair.
            /// Marshal.SizeOf of the struct is the buffer length passed to AdjustTokenPrivileges.
            /// </summary>
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Send takes Marshal.SizeOf of this struct and writes element i at offset i times that
        /// size, so this layout sets the stride of the unmanaged array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct AUDIT_PARAM
        {
            public AUDIT_PARAM_TYPE Type;
            public uint Length;
            public uint Flags;
            public nint Data0;
            public nint Data1;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct AUDIT_PARAMS
        {
            public uint Length;
            public uint Flags;
            /// <summary>
            /// The number of AUDIT_PARAM entries at Parameters; Send sets it from data.Length cast
            /// to ushort.
            /// </summary>
            public ushort Count;
            public nint Parameters;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct AUTHZ_REGISTRATION_OBJECT_TYPE_NAME_OFFSET
        {
            public string ObjectTypeName;
            public uint Offset;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct AUTHZ_SOURCE_SCHEMA_REGISTRATION
        {
            public uint Flags;
            public string EventSourceName;
            public string EventMessageFile;
            public string EventSourceXmlSchemaFile;
            public string EventAccessStringsFile;
            public string ExecutableImagePath;
            public nint ProviderGuid;
            public uint ObjectTypeNameCount;
            public AUTHZ_REGISTRATION_OBJECT_TYPE_NAME_OFFSET ObjectTypeNames;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Lengths count bytes, not characters: a 10-character buffer has Length 20.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_OBJECT_ATTRIBUTES
        {
            /// <summary>
            /// Set to the size of the struct; the other fields are expected to be zero.
            /// </summary>
            public int Length;
            public nint RootDirectory;
            public nint ObjectName;
            public uint Attributes;
            public nint SecurityDescriptor;
            public nint SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_ENUMERATION_INFORMATION
        {
            public nint SecurityIdentifier;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_TRUST_INFORMATION
        {
            public LSA_UNICODE_STRING DomainName;
            public nint Sid;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_REFERENCED_DOMAIN_LIST
        {
            /// <summary>
            /// Domains points to Entries consecutive LSA_TRUST_INFORMATION structures.
            /// </summary>
            public uint Entries;
            public nint Domains;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_TRANSLATED_NAME
        {
            public int Use;
            public LSA_UNICODE_STRING Name;
            public int DomainIndex;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LSA_TRANSLATED_SID2
        {
            public int Use;
            public nint SecurityIdentifier;
            public int DomainIndex;
            public uint Flags;
        }
    }
}
