using System.IO;
using System.Security;
using Microsoft.Win32;
using NeonTrail.Licensing;

namespace NeonTrail.App.Platform;

/// <summary>The privacy-preserving device identity: a hash of the OS machine id, never the id itself.</summary>
internal static class DeviceIdentity
{
    public static string? Hash()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real MachineGuid rather than the
            // WOW6432Node copy.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            // A missing, non-string or empty value gives null instead of a hash of nothing.
            return crypto?.GetValue("MachineGuid") is string machineId && machineId.Length > 0
                ? DeviceHash.FromMachineId(machineId)
                : null;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            // Device counting is best-effort; licensing still works without a hash.
            return null;
        }
    }
}
