/*
 * Resolves a machine identity string for audit records from the Windows registry, trying several
 * locations in order and caching the first hit in a static field. Unix-domain-socket destinations
 * skip the registry and get an empty string, and any exception is logged and turns into an empty
 * result.
 */
using System;
using Microsoft.Win32;

namespace OpenTelemetry.Audit.Geneva
{
    internal static class Utils
    {
        /// <summary>
        /// Only a non-empty result is cached, so a lookup that finds nothing or fails is retried on
        /// each call.
        /// </summary>
        private static string AssetIdentity;

        internal static string GetAssetIdentity(AuditLogDestination destination)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(AssetIdentity))
                {
                    return AssetIdentity;
                }

                if (destination == AuditLogDestination.UnixDomainSocket)
                {
                    return string.Empty;
                }

                foreach (var key in WindowsRegistryKeys)
                {
                    string id = GetMachineIdForWindows(key.Item1, key.Item2, key.Item3);
                    if (!string.IsNullOrEmpty(id))
                    {
                        AssetIdentity = id;
                        return AssetIdentity;
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                AuditExporterEventSource.Log.EmitErrorEvent(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads regValue1; when regValue2 is given and the first value is present, it appends the
        /// second after a dot. For example, HostName "node7" and Domain "lab" give "node7.lab",
        /// while an empty Domain leaves "node7".
        /// </summary>
        private static string GetMachineIdForWindows(string regKey, string regValue1, string regValue2)
        {
            string machineId = Registry.GetValue(regKey, regValue1, null)?.ToString();
            if ((regValue2 != null) && !string.IsNullOrWhiteSpace(machineId))
            {
                string machineId2 = Registry.GetValue(regKey, regValue2, null)?.ToString();
                if (!string.IsNullOrWhiteSpace(machineId2))
                {
                    machineId = $"{machineId}.{machineId2}";
                }
            }

            return machineId;
        }

        /// <summary>
        /// Order matters: the first entry with a non-empty value wins.
        /// </summary>
        private static (string, string, string)[] WindowsRegistryKeys =
        {
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Virtual Machine\Guest\Parameters\", "VirtualMachineName", null),
            (@"HKEY_LOCAL_MACHINE\SOFTWARE\AzureHL\NodeProperties\", "NodeId", null),
            (@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\", "HostName", "Domain")
        };
    }
}
