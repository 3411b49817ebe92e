/*
 * Serves as the main window's view model. It loads stored settings, brings the sign-in scheduled
 * task in line with them, and exposes bindable properties and commands for running the fix, a
 * repeating timer, autostart options, a log and a license chip. Each setter changes the shared
 * settings object and saves it before raising change notifications, and most display properties
 * are computed from that same object. A one-shot threading timer posts each automatic run to the
 * UI thread and re-arms only after the run ends. The _running flag makes overlapping run calls
 * return early. License state, refreshed through RefreshLicenseState, gates the run and timer
 * commands and the timer start at launch.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Does the actual fix; every run, manual or timed, goes through RunNowAsync.
    /// </summary>
    private readonly NotificationFixer _fixer = new();
    /// <summary>
    /// Loaded once in the constructor; every change path mutates this object and calls
    /// SettingsService.Save so the stored copy follows the current state.
    /// </summary>
    private readonly Settings _settings;
    /// <summary>
    /// Only touched inside work posted to the UI thread by AppendLog, and trimmed there once it
    /// grows too large.
    /// </summary>
    private readonly System.Text.StringBuilder _log = new();

    /// <summary>
    /// One-shot timer for the next automatic run; ScheduleNext replaces it and StopTimer disposes
    /// it.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// UTC time the armed timer is due, used only for countdown text; null whenever no timer is
    /// armed.
    /// </summary>
    private DateTime? _nextRunUtc;
    /// <summary>
    /// A fresh source is created for each run, and the previous one is disposed at the start of the
    /// next run.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while RunNowAsync is in progress; it blocks re-entry and hides the countdown.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Ticks once a second on the UI thread so bindings re-read the countdown and status text,
    /// which depend on the current time.
    /// </summary>
    private DispatcherTimer? _uiTick;
    /// <summary>
    /// Last evaluated license result; its status drives the chip properties and whether the
    /// Activate command can run.
    /// </summary>
    private LicenseService.Result _license;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public bool   LicenseChipShowCta    { get; private set; }
    public bool   IsLicenseChipVisible  { get; private set; }
    public bool   IsLicenseBlocking     { get; private set; }
    /// <summary>
    /// Editing is allowed exactly when the license does not block use.
    /// </summary>
    public bool   CanEditItems          => !IsLicenseBlocking;
    public string LicenseChipIcon       { get; private set; } = "";
    public string LicenseChipText       { get; private set; } = "";
    public string LicenseChipCta        { get; private set; } = "";
    public IBrush LicenseChipForeground { get; private set; } = Brushes.Transparent;
    public IBrush LicenseChipBackground { get; private set; } = Brushes.Transparent;
    public IBrush LicenseChipBorder     { get; private set; } = Brushes.Transparent;

    public RelayCommand ActivateLicenseCommand { get; }

    /// <summary>
    /// Raised by ActivateLicenseCommand; the listener shows the activation UI, not this class.
    /// </summary>
    public event EventHandler? ActivationRequested;

    public MainWindowViewModel()
    {
        _settings = SettingsService.Load();
        try
        {
            AutostartService.RemoveLegacyRunKey();

            var task = TaskSchedulerService.QueryTask();
            // Example: autostart is on but the task points at another executable, so it is
            // reinstalled; autostart is off but any task exists, so it is removed.
            bool mismatch =
                (_settings.AutostartEnabled && (!task.Exists || !task.IsLogonTask || !task.PointsAtThisExe))
                || (!_settings.AutostartEnabled && task.Exists);

            if (mismatch)
            {
                if (_settings.AutostartEnabled)
                    TaskSchedulerService.InstallLogonTask();
                else
                    TaskSchedulerService.Uninstall();
            }
        }
        catch { /* non-fatal */ }
        // These commands are built before RefreshLicenseState so its RaiseCanExecuteChanged calls
        // reach them; ActivateLicenseCommand comes after, which the null-conditional calls in
        // RefreshLicenseState allow for.
        RunNowCommand = new RelayCommand(async () => await RunNowAsync(), () => !_running && !IsLicenseBlocking);
        ToggleTimerCommand = new RelayCommand(ToggleTimer, () => !IsLicenseBlocking);
        OpenWebsiteCommand = new RelayCommand(OpenWebsite, () => true);

        // Must run before the startup timer check below, because IsLicenseBlocking stays false
        // until a license has been evaluated.
        RefreshLicenseState();
        ActivateLicenseCommand = new RelayCommand(
            () => ActivationRequested?.Invoke(this, EventArgs.Empty),
            () => _license.Status != LicenseService.Status.Licensed);

        AppendLog("Ready.");

        _uiTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uiTick.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(NextRunDisplay));
            OnPropertyChanged(nameof(StatusText));
        };
        _uiTick.Start();

        // When the timer is not started, TimerEnabled is cleared only in memory here; nothing is
        // saved on this path.
        if (_settings.RunOnStartup && !IsLicenseBlocking)
            StartTimer();
        else
            _settings.TimerEnabled = false;
    }

    public RelayCommand RunNowCommand { get; }
    public RelayCommand ToggleTimerCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }

    public int IntervalMinutes
    {
        get => _settings.IntervalMinutes;
        set
        {
            // Clamped to between 1 and 1440 minutes, so 0 becomes 1 and 5000 becomes 1440; a value
            // equal to the stored one after clamping changes nothing.
            int v = Math.Clamp(value, 1, 24 * 60);
            if (_settings.IntervalMinutes == v) return;
            _settings.IntervalMinutes = v;
            SettingsService.Save(_settings);
            OnPropertyChanged();
            // An armed timer is re-armed with the new interval counted from now, not from its
            // previous start.
            if (_settings.TimerEnabled) RestartTimer();
        }
    }

    public bool AutostartEnabled
    {
        get => _settings.AutostartEnabled;
        set
        {
            if (_settings.AutostartEnabled == value) return;

            try
            {
                // Task Scheduler is changed first, and the setting is stored only after it
                // succeeds, so the stored value never claims a state the system refused.
                var r = value
                    ? TaskSchedulerService.InstallLogonTask()
                    : TaskSchedulerService.Uninstall();

                // On failure the stored value is kept, and a bound toggle snaps back to it.
                if (!r.Success)
                {
                    AppendLog($"Autostart change failed (exit {r.ExitCode}). {r.StdErr.Trim()}");
                    SnapBackAutostart(value);
                    return;
                }

                _settings.AutostartEnabled = value;
                SettingsService.Save(_settings);
                AppendLog(value
                    ? "Start with Windows enabled — sign-in task registered (Task Scheduler Library → WindowsNotificationFixer)."
                    : "Start with Windows disabled — sign-in task removed.");
            }
            catch (Exception ex)
            {
                AppendLog("Autostart change failed: " + ex.Message);
                SnapBackAutostart(value);
            }
            // Reached after success and after an exception; the failure branch above returns early
            // after its own snap-back.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A TwoWay binding updates its control only when the value it last sent changes, so it is
    /// sent the refused value and then the stored one.
    /// </summary>
    private void SnapBackAutostart(bool refused)
    {
        var stored = _settings.AutostartEnabled;
        _settings.AutostartEnabled = refused;
        OnPropertyChanged(nameof(AutostartEnabled));
        _settings.AutostartEnabled = stored;
        OnPropertyChanged(nameof(AutostartEnabled));
    }

    public bool StartMinimized
    {
        get => _settings.StartMinimized;
        set
        {
            if (_settings.StartMinimized == value) return;
            _settings.StartMinimized = value;
            SettingsService.Save(_settings);
            OnPropertyChanged();
        }
    }

    public bool RunOnStartup
    {
        get => _settings.RunOnStartup;
        set
        {
            if (_settings.RunOnStartup == value) return;
            _settings.RunOnStartup = value;
            SettingsService.Save(_settings);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// True when the user chose to start minimized or the process was launched with the tray
    /// argument.
    /// </summary>
    public bool StartHiddenOnLaunch => _settings.StartMinimized || Program.StartedFromTrayArg;

    public string StartStopButtonText => _settings.TimerEnabled ? "Stop timer" : "Start timer";

    public string TimerStateText => _settings.TimerEnabled ? "Active" : "Stopped";

    /// <summary>
    /// A new brush is built on every read; the active timer state, the active banner border and a
    /// successful last result share one color.
    /// </summary>
    public IBrush TimerStateBrush => _settings.TimerEnabled
        ? new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50))
        : new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E));

    public IBrush BannerBackground => _settings.TimerEnabled
        ? new SolidColorBrush(Color.FromRgb(0x16, 0x29, 0x1F))
        : new SolidColorBrush(Color.FromRgb(0x2A, 0x22, 0x12));

    public IBrush BannerBorder => _settings.TimerEnabled
        ? new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50))
        : new SolidColorBrush(Color.FromRgb(0xF8, 0xC4, 0x39));

    public string BannerIcon => _settings.TimerEnabled ? "✓" : "!";

    public string BannerTitle => _settings.TimerEnabled
        ? "Timer is on — started immediately on launch."
        : "Timer is off — automatic fixes are paused.";

    public string BannerSubtitle => _settings.TimerEnabled
        ? "This Windows issue resurfaces over time, so the fix re-applies periodically. You don't need to do anything."
        : "Click \"Start timer\" above to re-enable periodic fixes, or use \"Run now\" for a one-off fix.";

    public string LastRunDisplay
    {
        get
        {
            // An empty stored time shows a placeholder, while an unparseable one is shown raw
            // rather than hidden.
            if (string.IsNullOrEmpty(_settings.LastRunUtc)) return "(never)";
            // RoundtripKind keeps the UTC kind from the "o" format written by RunNowAsync, so
            // ToLocalTime converts the value correctly.
            if (!DateTime.TryParse(_settings.LastRunUtc, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return _settings.LastRunUtc;
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    public string LastResult => string.IsNullOrEmpty(_settings.LastResult) ? "(no runs yet)" : _settings.LastResult;

    public IBrush LastResultBrush
    {
        get
        {
            // The color follows the first character written by RunNowAsync: ✓ for success, ✗ for
            // failure, and anything else gets the neutral brush.
            if (_settings.LastResult.StartsWith("✓"))
                return new SolidColorBrush(Color.FromRgb(0x3F, 0xB9, 0x50));
            if (_settings.LastResult.StartsWith("✗"))
                return new SolidColorBrush(Color.FromRgb(0xF8, 0x73, 0x71));
            return new SolidColorBrush(Color.FromRgb(0x8B, 0x94, 0x9E));
        }
    }

    public string NextRunDisplay
    {
        get
        {
            if (_running) return "";
            if (!_settings.TimerEnabled || !_nextRunUtc.HasValue) return "";
            // Example: 95 s left shows "in 1m 35s", 30.4 s shows "in 30s", 0.5 s shows "in 1s"
            // because of the Max, and zero or overdue shows nothing.
            var d = _nextRunUtc.Value - DateTime.UtcNow;
            if (d <= TimeSpan.Zero) return "";
            if (d.TotalMinutes < 1) return $"Next run: in {Math.Max(1, (int)d.TotalSeconds)}s";
            return $"Next run: in {(int)d.TotalMinutes}m {d.Seconds}s";
        }
    }

    public string StatusText
    {
        get
        {
            if (_running) return "Running fix…";
            if (_settings.TimerEnabled && _nextRunUtc.HasValue)
            {
                var d = _nextRunUtc.Value - DateTime.UtcNow;
                // Minutes are truncated and floored at zero, so 95 s left reads "next in 1m" and
                // an overdue timer reads 0m.
                int m = Math.Max(0, (int)d.TotalMinutes);
                return $"Timer active — every {_settings.IntervalMinutes} min (next in {m}m).";
            }
            return _settings.TimerEnabled ? "Timer active." : "Timer stopped.";
        }
    }

    public string LogText => _log.ToString();

    public async Task RunNowAsync()
    {
        // Makes a timer tick during a manual run, or a run while the license blocks use, a no-op.
        if (_running || IsLicenseBlocking) return;
        _running = true;
        OnPropertyChanged(nameof(StatusText));
        // Disables Run now while the fix runs; the finally block enables it again even if the fix
        // throws.
        RunNowCommand.RaiseCanExecuteChanged();
        AppendLog("Fixing...");

        try
        {
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var r = await _fixer.RunAsync(null!, _cts.Token);

            // Stored in round-trip "o" format so LastRunDisplay can parse it back with its UTC
            // kind.
            _settings.LastRunUtc = r.CompletedUtc.ToString("o");
            // The leading symbol is what LastResultBrush checks to pick its color.
            _settings.LastResult = r.Success ? "✓ Done." : "✗ Failed";
            SettingsService.Save(_settings);
            OnPropertyChanged(nameof(LastRunDisplay));
            OnPropertyChanged(nameof(LastResult));
            OnPropertyChanged(nameof(LastResultBrush));

            AppendLog(r.Success ? "Done." : "Failed.");
        }
        catch
        {
            // On an exception the stored last-run time and result stay as they were.
            AppendLog("Failed.");
        }
        finally
        {
            _running = false;
            RunNowCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private void ToggleTimer()
    {
        if (_settings.TimerEnabled) StopTimer(); else StartTimer();
    }

    public void StartTimer()
    {
        _settings.TimerEnabled = true;
        SettingsService.Save(_settings);
        // ScheduleNext disposes any timer already armed, so starting twice still leaves a single
        // timer.
        ScheduleNext();
        RaiseTimerStateProperties();
        AppendLog($"Timer started — every {_settings.IntervalMinutes} minute(s).");
    }

    public void StopTimer()
    {
        _settings.TimerEnabled = false;
        SettingsService.Save(_settings);
        _timer?.Dispose();
        _timer = null;
        _nextRunUtc = null;
        RaiseTimerStateProperties();
        AppendLog("Timer stopped.");
    }

    /// <summary>
    /// Lists every property computed from TimerEnabled; one that is left out keeps showing its old
    /// value after a toggle.
    /// </summary>
    private void RaiseTimerStateProperties()
    {
        OnPropertyChanged(nameof(StartStopButtonText));
        OnPropertyChanged(nameof(TimerStateText));
        OnPropertyChanged(nameof(TimerStateBrush));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(NextRunDisplay));
        OnPropertyChanged(nameof(BannerBackground));
        OnPropertyChanged(nameof(BannerBorder));
        OnPropertyChanged(nameof(BannerIcon));
        OnPropertyChanged(nameof(BannerTitle));
        OnPropertyChanged(nameof(BannerSubtitle));
    }

    private void RestartTimer()
    {
        // Only re-arms a running timer; changing the interval while stopped just stores the new
        // value.
        if (!_settings.TimerEnabled) return;
        ScheduleNext();
    }

    private void ScheduleNext()
    {
        _timer?.Dispose();
        // The Max keeps the interval at one minute or more even if the stored value is below the
        // setter's clamp.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _settings.IntervalMinutes));
        _nextRunUtc = DateTime.UtcNow + interval;
        // An infinite period makes the timer fire once; OnTimerTick re-arms it after the run, so
        // each interval is counted from the end of the previous run.
        _timer = new Timer(_ => OnTimerTick(), null, interval, Timeout.InfiniteTimeSpan);
    }

    private void OnTimerTick()
    {
        // The timer callback runs on a thread-pool thread, so the run is posted to the UI thread,
        // where the bindings and the log are updated.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await RunNowAsync();
                // Re-arms only if the timer was not stopped while the run was in progress.
                if (_settings.TimerEnabled) ScheduleNext();
            }
            catch (Exception ex)
            {
                // background timer crashed — at least log it instead of silent death
                GlobalErrorHandler.Report("Timer tick failed", ex);
            }
        });
    }

    private void OpenWebsite()
    {
        StartShell(LicensingConstants.WebsiteUrl);
    }

    private void StartShell(string url)
    {
        try
        {
            // Shell execute lets the system open the URL with its default handler instead of
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppendLog($"Cannot open '{url}': {ex.Message}");
        }
    }

    private void AppendLog(string line)
    {
        // The time stamp is taken on the calling thread, so it records when the message was
        // produced, not when the UI thread handles it.
        var stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
        Dispatcher.UIThread.Post(() =>
        {
            _log.AppendLine(stamped);
            // Above 200,000 characters only the last 100,000 are kept; with 200,050 characters,
            // those from index 100,050 on remain, and the cut can fall mid-line.
            if (_log.Length > 200_000)
            {
                var s = _log.ToString();
                s = s.Substring(s.Length - 100_000);
                _log.Clear();
                _log.Append(s);
            }
            OnPropertyChanged(nameof(LogText));
            // Scrolls the visible log to the end when a window reference is set; with none, only
            // the text changes.
            App.MainWindowRef?.ScrollLogToEnd();
        });
    }


    public void RefreshLicenseState()
    {
        // Evaluated fresh on each call; the chip, the blocking flag and all three command states
        // are then refreshed from this result.
        _license = LicenseService.Evaluate();
        ApplyLicenseStateToChip(_license);
        OnPropertyChanged(nameof(LicenseChipIcon));
        OnPropertyChanged(nameof(LicenseChipText));
        OnPropertyChanged(nameof(LicenseChipCta));
        OnPropertyChanged(nameof(LicenseChipShowCta));
        OnPropertyChanged(nameof(LicenseChipForeground));
        OnPropertyChanged(nameof(LicenseChipBackground));
        OnPropertyChanged(nameof(LicenseChipBorder));
        OnPropertyChanged(nameof(IsLicenseChipVisible));
        OnPropertyChanged(nameof(IsLicenseBlocking));
        OnPropertyChanged(nameof(CanEditItems));
        // Null-conditional because the constructor calls this method before ActivateLicenseCommand
        // is assigned.
        RunNowCommand?.RaiseCanExecuteChanged();
        ToggleTimerCommand?.RaiseCanExecuteChanged();
        ActivateLicenseCommand?.RaiseCanExecuteChanged();
    }

    private void ApplyLicenseStateToChip(LicenseService.Result r)
    {
        // Licensed only hides the chip and keeps the earlier text and brushes; a status not
        // handled here leaves every chip property unchanged.
        switch (r.Status)
        {
            case LicenseService.Status.Licensed:
                IsLicenseChipVisible = false;
                IsLicenseBlocking = false;
                break;
            case LicenseService.Status.Trial:
                LicenseChipIcon = "⏳";
                // Example: DaysLeft 1 gives "1 day left in trial", while 0 or 5 use the plural
                // form.
                LicenseChipText = r.DaysLeft == 1 ? "1 day left in trial" : $"{r.DaysLeft} days left in trial";
                LicenseChipCta = "Get a license";
                LicenseChipShowCta = true;
                // Three or fewer remaining days switch the chip to the warning palette.
                if (r.DaysLeft <= 3)
                {
                    LicenseChipForeground = new SolidColorBrush(Color.FromRgb(0xfb, 0x92, 0x3c));
                    LicenseChipBackground = new SolidColorBrush(Color.FromRgb(0x2a, 0x1b, 0x0e));
                    LicenseChipBorder     = new SolidColorBrush(Color.FromRgb(0xc2, 0x41, 0x0c));
                }
                else
                {
                    LicenseChipForeground = new SolidColorBrush(Color.FromRgb(0x93, 0xc5, 0xfd));
                    LicenseChipBackground = new SolidColorBrush(Color.FromRgb(0x0e, 0x1f, 0x36));
                    LicenseChipBorder     = new SolidColorBrush(Color.FromRgb(0x1e, 0x3a, 0x5f));
                }
                IsLicenseChipVisible = true;
                IsLicenseBlocking = false;
                break;
            case LicenseService.Status.TrialExpired:
                LicenseChipIcon = "⚠";
                LicenseChipText = "Free period ended";
                LicenseChipCta = "Activate now";
                LicenseChipShowCta = true;
                LicenseChipForeground = new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71));
                LicenseChipBackground = new SolidColorBrush(Color.FromRgb(0x2a, 0x12, 0x12));
                LicenseChipBorder     = new SolidColorBrush(Color.FromRgb(0x99, 0x1b, 0x1b));
                IsLicenseChipVisible = true;
                IsLicenseBlocking = true;
                break;
            // Blocks use just like an expired trial, but offers no call to action.
            case LicenseService.Status.MachineUnverifiable:
                LicenseChipIcon = "⚠";
                LicenseChipText = "Machine not verifiable";
                LicenseChipCta = "";
                LicenseChipShowCta = false;
                LicenseChipForeground = new SolidColorBrush(Color.FromRgb(0xf8, 0x71, 0x71));
                LicenseChipBackground = new SolidColorBrush(Color.FromRgb(0x2a, 0x12, 0x12));
                LicenseChipBorder     = new SolidColorBrush(Color.FromRgb(0x99, 0x1b, 0x1b));
                IsLicenseChipVisible = true;
                IsLicenseBlocking = true;
                break;
        }
    }
}
