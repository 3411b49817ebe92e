using System;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private TextBlock? _logText;
    private ScrollViewer? _logScroll;

    public MainWindow()
    {
        InitializeComponent();

        // Version label (from InformationalVersion, build metadata after '+' dropped)
        var versionLabel = this.FindControl<TextBlock>("VersionLabel");
        if (versionLabel is not null)
        {
            // Example: "1.4.0+9f2c" shows as "v1.4.0". A string without '+' is used whole.
            versionLabel.Text = $"v{UpdateCheckService.CurrentVersion()}";
        }

        Opened += (_, _) =>
        {
            _logText   = this.FindControl<TextBlock>("LogText");
            _logScroll = this.FindControl<ScrollViewer>("LogScroll");

            if (DataContext is MainWindowViewModel vm)
            {
                // Opened comes again each time the window is shown from the tray, so the handler is
                // taken off first and one request opens one dialog.
                vm.ActivationRequested -= OnActivationRequested;
                vm.ActivationRequested += OnActivationRequested;
                // A licence that is already blocking at open shows the activation dialog straight
                // away.
                if (vm.IsLicenseBlocking)
                    OnActivationRequested(this, EventArgs.Empty);

                // Skip the update dialog when the app starts hidden in the tray.
                if (!vm.StartHiddenOnLaunch)
                    App.TryShowUpdateDialog();
            }
        };
    }

    private async void OnActivationRequested(object? sender, EventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;
        // The mode is chosen when the dialog opens. The licence state is refreshed only when the
        // dialog reports success.
        var mode = vm.IsLicenseBlocking
            ? ActivationWindow.Mode.TrialExpired
            : ActivationWindow.Mode.Optional;
        var dialog = new ActivationWindow(mode);
        await dialog.ShowDialog(this);
        if (dialog.DialogResult)
            vm.RefreshLicenseState();
        // Show any pending update dialog once activation has closed. ShowDialog ends before the
        // dialog leaves OwnedWindows, so the call is posted to run after that.
        Dispatcher.UIThread.Post(App.TryShowUpdateDialog);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // OS shutdown and application shutdown are honored: mark the exit as real
        // and let the close proceed.
        if (e.CloseReason == WindowCloseReason.OSShutdown ||
            e.CloseReason == WindowCloseReason.ApplicationShutdown)
        {
            // Sets App.ExitingForReal, so any later close of this window goes through instead of
            // hiding to the tray.
            App.MarkExitingForReal($"OS close ({e.CloseReason})");
            base.OnClosing(e);
            return;
        }

        // Any other close hides to the tray unless a real exit is in progress.
        if (!App.ExitingForReal)
        {
            try
            {
                // Cancel is set before Hide, so the close stays cancelled even if Hide throws.
                e.Cancel = true;
                Hide();
            }
            catch (Exception ex)
            {
                GlobalErrorHandler.Report("OnClosing.Hide threw", ex);
            }
            return;
        }

        // Real exit in progress — let the close happen so the app can quit.
        base.OnClosing(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Esc hides directly and never goes through OnClosing or App.ExitingForReal.
            Hide();       // hide to tray instead of closing
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>Scroll the log box so the latest line is visible.</summary>
    public void ScrollLogToEnd()
    {
        // Runs at Loaded priority so newly bound log text has been measured first. UpdateLayout
        // refreshes the extent before scrolling. This does nothing before Opened has found
        // LogScroll.
        Dispatcher.UIThread.Post(() =>
        {
            if (_logScroll is null) return;
            _logScroll.UpdateLayout();
            _logScroll.ScrollToEnd();
        }, DispatcherPriority.Loaded);
    }
}
