using System;
using System.IO;
using System.Threading.Tasks;

namespace WindowsNotificationFixer.Services;

/// <summary>
/// Appends errors and notes to error.log in the data folder. Nothing here ever throws.
/// </summary>
public static class GlobalErrorHandler
{
    private static readonly object Gate = new();

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Report("AppDomain.UnhandledException", e.ExceptionObject as Exception
                ?? new Exception(e.ExceptionObject?.ToString()));
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved();
        };
    }

    public static void Report(string context, Exception exception) => Append($"{context}: {exception}");

    public static void Trace(string message) => Append(message);

    private static void Append(string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsService.DataFolder);
                File.AppendAllText(Path.Combine(SettingsService.DataFolder, "error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the program down.
        }
    }
}
