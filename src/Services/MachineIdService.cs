/*
 * Derives a per-machine identifier by reading the Windows MachineGuid value under
 * HKEY_LOCAL_MACHINE and returning its SHA-256 hash as 64 lowercase hex characters, or null when
 * the value can't be read or is blank.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WindowsNotificationFixer.Services
{
    [SupportedOSPlatform("windows")]
    internal static class MachineIdService
    {
        public static string? GetMachineHash()
        {
            string? machineGuid;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machineGuid = key?.GetValue("MachineGuid") as string;
            }
            catch
            {
                // Any exception while opening or reading the key, such as denied access, becomes
                // null instead of reaching the caller.
                return null;
            }

            if (string.IsNullOrWhiteSpace(machineGuid))
            {
                return null;
            }

            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(machineGuid);
            var hash = sha.ComputeHash(bytes);
            // The 32 hash bytes become 64 hex digits, lowercased so that callers always compare
            // the same form.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
