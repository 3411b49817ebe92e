using System.Runtime.Versioning;
using Microsoft.Win32;

namespace WindowsNotificationFixer.Services;

[SupportedOSPlatform("windows")]
public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string LegacyValueName = "WindowsNotificationFixer";

    /// <summary>
    /// Removes the Run-key value that older versions started with; the sign-in task replaces it.
    /// </summary>
    public static void RemoveLegacyRunKey()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        key?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
    }
}
