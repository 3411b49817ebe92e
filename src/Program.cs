/*
 * Program entry point. The --run-once-quiet argument takes a windowless path that syncs the logon
 * task with saved settings and returns an exit code. Otherwise it records --tray and allows a
 * single instance, so a second launch notifies the first and exits with 0. It then runs the
 * Avalonia desktop lifetime. Arguments match case-insensitively, and --run-once-quiet returns as
 * soon as it is seen.
 */
using System;
using Avalonia;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

internal static class Program
{
    public const string ArgRunOnceQuiet = "--run-once-quiet";
    public const string ArgTray = "--tray";

    public static bool StartedFromTrayArg { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Installed first so failures in every later step are reported.
        GlobalErrorHandler.Install();

        foreach (var arg in args)
        {
            if (string.Equals(arg, ArgRunOnceQuiet, StringComparison.OrdinalIgnoreCase))
                return RunOnceQuiet();
            if (string.Equals(arg, ArgTray, StringComparison.OrdinalIgnoreCase))
                StartedFromTrayArg = true;
        }

        if (!SingleInstance.TryAcquire(out var singleInstanceLock))
        {
            SingleInstance.NotifyExisting();
            return 0;
        }

        TelemetryService.FireAndForget();

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            GlobalErrorHandler.Report("Fatal error in main loop", ex);
        }
        finally
        {
            // The lock is held for the whole UI lifetime and released even after a fatal error.
            singleInstanceLock?.Dispose();
        }
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    private static int RunOnceQuiet()
    {
        try
        {
            // Heartbeat failures are swallowed so they cannot stop the task sync.
            try { TelemetryService.SendHeartbeatAsync().GetAwaiter().GetResult(); } catch { }

            var settings = SettingsService.Load();
            var result = settings.AutostartEnabled
                ? TaskSchedulerService.InstallLogonTask()
                : TaskSchedulerService.Uninstall();
            // Exit codes: 0 on success, 1 when the task operation reports failure, 2 on an
            // exception.
            return result.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Guarded so that a failure in reporting still returns 2.
            try { GlobalErrorHandler.Report("RunOnceQuiet migration failed", ex); } catch { }
            return 2;
        }
    }
}
