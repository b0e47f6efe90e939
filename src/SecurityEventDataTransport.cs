using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OpenTelemetry.Audit.Geneva;

/// <summary>
/// Reports each record as one event in the Windows Security event log.
/// </summary>
internal sealed class SecurityEventDataTransport : IDataTransport, IDisposable
{
    private const string EventSourceName = "OpenTelemetry.Audit.Geneva";
    private const string AuditPrivilegeName = "SeAuditPrivilege";

    /// <summary>
    /// One audit id per audit type, in the order AuditType declares them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, uint> AuditIds = new Dictionary<string, uint>
    {
        [AuditType.DataPlane] = 1,
        [AuditType.ControlPlane] = 2,
        [AuditType.Heartbeat] = 3,
        [AuditType.Diagnostic] = 4,
    };

    private readonly IWin32NativeDependencyWrapper _win32;
    private readonly SecurityEventProviderSafeHandle _providerHandle;

    public SecurityEventDataTransport()
    {
        _win32 = new Win32NativeDependencyWrapper();
        EnableAuditPrivilege();
        _win32.RegisterSecurityEventSource(EventSourceName, out _providerHandle);
    }

    /// <summary>
    /// Reports one event with one string parameter per element of data; a null element is sent as
    /// an empty string.
    /// </summary>
    public void Send(string[] data, string auditType)
    {
        int paramSize = Marshal.SizeOf<Win32DataTypes.AUDIT_PARAM>();
        nint parameters = Marshal.AllocHGlobal(paramSize * data.Length);
        var strings = new nint[data.Length];
        try
        {
            for (int i = 0; i < data.Length; i++)
            {
                strings[i] = Marshal.StringToHGlobalUni(data[i] ?? string.Empty);
                var param = new Win32DataTypes.AUDIT_PARAM
                {
                    Type = Win32DataTypes.AUDIT_PARAM_TYPE.APT_String,
                    Data0 = strings[i],
                };
                Marshal.StructureToPtr(param, parameters + (i * paramSize), false);
            }

            var auditParams = new Win32DataTypes.AUDIT_PARAMS
            {
                Count = (ushort)data.Length,
                Parameters = parameters,
            };
            _win32.ReportSecurityEventFromParams(_providerHandle, AuditIds[auditType], null, auditParams);
        }
        finally
        {
            foreach (var s in strings)
            {
                Marshal.FreeHGlobal(s);
            }

            Marshal.FreeHGlobal(parameters);
        }
    }

    public void Dispose()
    {
        _providerHandle?.Dispose();
    }

    /// <summary>
    /// Enables SeAuditPrivilege on the thread token, or on the process token when the thread has
    /// none.
    /// </summary>
    private void EnableAuditPrivilege()
    {
        const Win32DataTypes.TokenAccessLevels access =
            Win32DataTypes.TokenAccessLevels.Query | Win32DataTypes.TokenAccessLevels.AdjustPrivileges;

        _win32.OpenThreadToken(_win32.GetCurrentThread(), access, true, out var token);
        if (token == null)
        {
            _win32.OpenProcessToken(_win32.GetCurrentProcess(), access, out token);
        }

        using (token)
        {
            var luid = default(Win32DataTypes.LUID);
            _win32.LookupPrivilegeValue(null, AuditPrivilegeName, ref luid);
            var newState = new Win32DataTypes.TOKEN_PRIVILEGE
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = Win32DataTypes.SE_PRIVILEGE_ENABLED,
            };
            _win32.AdjustTokenPrivileges(token, false, ref newState, (uint)Marshal.SizeOf<Win32DataTypes.TOKEN_PRIVILEGE>(), out _, out _);
        }
    }
}
