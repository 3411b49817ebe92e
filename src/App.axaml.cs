/*
 * Sets up the Avalonia desktop app: it builds one view model and one main window and keeps them in
 * static properties so tray handlers and other code can reach them. Shutdown requests are
 * cancelled unless MarkExitingForReal has run first, so closing the window leaves the process
 * alive. At launch it can start hidden, run the fix in the background, and check for updates off
 * the UI thread. A found update waits in _pendingUpdate until TryShowUpdateDialog can show it, and
 * ShowMainWindow retries it each time the window is brought up.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

public partial class App : Application
{
    public static MainWindowViewModel? ViewModel { get; private set; }
    public static MainWindow? MainWindowRef { get; private set; }

    /// <summary>
    /// Set once and never cleared; the ShutdownRequested handler reads it to decide whether to
    /// cancel.
    /// </summary>
    public static bool ExitingForReal { get; private set; }

    public static void MarkExitingForReal(string reason)
    {
        GlobalErrorHandler.Trace($"App closed: {reason}");
        ExitingForReal = true;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ViewModel = new MainWindowViewModel();
            var win = new MainWindow
            {
                DataContext = ViewModel
            };
            MainWindowRef = win;
            desktop.MainWindow = win;
            // With OnExplicitShutdown, closing the main window does not end the process;
            // desktop.Shutdown, reached here through ExitApplication, does.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            desktop.ShutdownRequested += (_, e) =>
            {
                if (!ExitingForReal)
                {
                    // Any shutdown request not preceded by MarkExitingForReal is refused, keeping
                    // the app running with its window hidden.
                    e.Cancel = true;
                }
            };

            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                GlobalErrorHandler.Report("Dispatcher.UIThread.UnhandledException", e.Exception);
                // Marking it handled keeps the UI thread running after the error is reported.
                e.Handled = true;
            };

            if (ViewModel.StartHiddenOnLaunch)
            {
                win.ShowInTaskbar = false;
                win.WindowState = WindowState.Minimized;
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // Runs on the first Opened only. It hides the window, then restores Normal state
                // and the taskbar entry so a later Show brings it up as a normal window.
                void OnOpened(object? s, EventArgs e)
                {
                    win.Opened -= OnOpened;
                    win.Hide();
                    win.WindowState = WindowState.Normal;
                    win.ShowInTaskbar = true;
                }
                win.Opened += OnOpened;
            }

            if (ViewModel.RunOnStartup)
            {
                // Posted at Background priority so it runs after the startup work queued ahead of
                // it.
                Dispatcher.UIThread.Post(async () =>
                {
                    try { await ViewModel.RunNowAsync(); }
                    catch (Exception ex) { GlobalErrorHandler.Report("Auto-fix on startup failed", ex); }
                }, DispatcherPriority.Background);
            }

            if (DateTime.UtcNow >= LicensingConstants.GiveawayExpiryUtc)
            {
                _ = Task.Run(async () =>
                {
                    // Runs on the thread pool; a null result means there is nothing to offer.
                    var info = await UpdateCheckService.CheckAsync().ConfigureAwait(false);
                    if (info is null) return;
                    _pendingUpdate = info;

                    Dispatcher.UIThread.Post(TryShowUpdateDialog);
                });
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static UpdateCheckService.UpdateInfo? _pendingUpdate;
    private static bool _updateDialogOpen;


    /// <summary>
    /// Each early return leaves _pendingUpdate set, so a later call can try again. It is cleared
    /// and today's prompt recorded only once every check passes. The method is async void, so the
    /// outer catch is the only place its errors are seen.
    /// </summary>
    internal static async void TryShowUpdateDialog()
    {
        try
        {
            var info = _pendingUpdate;
            if (info is null || MainWindowRef is null) return;
            if (_updateDialogOpen) return;
            if (!MainWindowRef.IsVisible) return;
            // Any owned window means another dialog is already over the main window.
            if (MainWindowRef.OwnedWindows.Count > 0) return;
            if (UpdateCheckService.AlreadyPromptedToday()) return;
            _pendingUpdate = null;
            _updateDialogOpen = true;
            UpdateCheckService.MarkPromptedToday();
            try
            {
                var w = new UpdateAvailableWindow(info.Current, info.Latest);
                await w.ShowDialog(MainWindowRef);
            }
            finally
            {
                // Reset in finally so a failed or closed dialog never blocks later prompts.
                _updateDialogOpen = false;
            }
        }
        catch (Exception ex)
        {
            GlobalErrorHandler.Report("Update prompt failed", ex);
        }
    }

    public static void ShowMainWindow()
    {
        if (MainWindowRef is null) return;
        Dispatcher.UIThread.Post(() =>
        {
            MainWindowRef.ShowInTaskbar = true;
            MainWindowRef.Show();
            MainWindowRef.WindowState = WindowState.Normal;
            MainWindowRef.Activate();
            // Turning Topmost on and straight off lifts the window above others without pinning it
            // there.
            MainWindowRef.Topmost = true;
            MainWindowRef.Topmost = false;
            MainWindowRef.ScrollLogToEnd();
            TryShowUpdateDialog();
        });
    }

    public static void ExitApplication()
    {
        // Set before posting so the ShutdownRequested handler lets this shutdown through.
        MarkExitingForReal("tray Exit");
        Dispatcher.UIThread.Post(() =>
        {
            if (Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        });
    }

    private void OnTrayClicked(object? sender, EventArgs e) => ShowMainWindow();
    private void OnTrayOpen(object? sender, EventArgs e) => ShowMainWindow();
    private void OnTrayExit(object? sender, EventArgs e) => ExitApplication();
}
