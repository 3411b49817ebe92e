/*
 * Base class for the UI and service tests. Its field initializer makes a temp directory, the
 * constructor points XDG_DATA_HOME at it and puts stubs/bin first on PATH, and Dispose restores
 * the stubs and deletes the directory. Helpers build paths under that data home, edit settings
 * through SettingsService, start the app headless, pump the UI dispatcher until a condition holds,
 * and find and click controls. Because the environment variables are process-wide, tests that
 * share them depend on running one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WindowsNotificationFixer.Services;

namespace WindowsNotificationFixer.Tests;

/// <summary>
/// Gives each test a fresh data home (XDG_DATA_HOME) and puts stubs/bin on PATH.
/// </summary>
public abstract class Sandbox : IDisposable
{
    /// <summary>
    /// This is captured once, when the type initializes, before any test changes PATH, so
    /// UseStubs(false) always restores the process's own value.
    /// </summary>
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    /// <summary>
    /// This is resolved once. If stubs/bin cannot be found the type initializer throws, and every
    /// Sandbox test fails.
    /// </summary>
    private static readonly string StubsBin = FindStubsBin();

    /// <summary>
    /// Field initializers run before the constructor body, so the directory exists before
    /// XDG_DATA_HOME is set to it.
    /// </summary>
    protected readonly string DataHome = Directory.CreateTempSubdirectory("wnf-test-").FullName;

    protected Sandbox()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        UseStubs(true);
    }

    public void Dispose()
    {
        // Stubs go back on in case the test turned them off. A failed delete is ignored and leaves
        // the temp directory behind.
        UseStubs(true);
        try { Directory.Delete(DataHome, recursive: true); } catch { }
    }

    /// <summary>Takes the stand-in tools off PATH, or puts them back.</summary>
    protected static void UseStubs(bool on)
        => Environment.SetEnvironmentVariable("PATH", on ? StubsBin + Path.PathSeparator + OriginalPath : OriginalPath);

    protected string StandIn(params string[] parts) => Path.Combine([DataHome, "windows-stand-in", .. parts]);

    /// <summary>
    /// This is the program's own folder under the data home, where tests read settings.json and
    /// error.log.
    /// </summary>
    protected string DataFile(string name) => Path.Combine(DataHome, "WindowsNotificationFixer", name);

    /// <summary>Leaves this PC's MachineGuid empty in the registry stand-in, so it can't be verified.</summary>
    protected void BlankMachineId()
    {
        // Each registry key segment is a directory, and each value is a file named after it.
        var key = StandIn("registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Cryptography");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "MachineGuid"), "");
    }

    protected static void ChangeSettings(Action<Settings> change)
    {
        // Load, change, then Save, so a test can set options before StartApp reads them.
        var settings = SettingsService.Load();
        change(settings);
        SettingsService.Save(settings);
    }

    /// <summary>
    /// Gives an empty array until the first URL has been recorded.
    /// </summary>
    protected string[] OpenedUrls()
        => File.Exists(StandIn("opened-urls.txt")) ? File.ReadAllLines(StandIn("opened-urls.txt")) : [];

    /// <summary>Starts the app the way Program does, and shows its main window.</summary>
    protected static MainWindow StartApp()
    {
        // Runs App's initialization hook again, which sets App.MainWindowRef. Tests call StartApp
        // twice to start over against the same data home.
        Application.Current!.OnFrameworkInitializationCompleted();
        var window = App.MainWindowRef!;
        window.Show();
        // Running queued jobs lets work posted during startup finish before the test inspects the
        // window.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    protected static async Task WaitUntil(Func<bool> condition, int seconds = 20)
    {
        // With the default of 20 seconds and 20 ms pauses, this polls about 1000 times before
        // timing out.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            // Jobs are run before each check so that continuations posted to the UI thread have
            // happened. The condition is checked before the deadline, so a state that arrives on
            // the last poll still passes.
            Dispatcher.UIThread.RunJobs();
            if (condition()) return;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The expected state never came.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Searches the logical tree. First throws InvalidOperationException when nothing matches.
    /// </summary>
    protected static T Find<T>(Window window, Func<T, bool> match) where T : Control
        => window.GetLogicalDescendants().OfType<T>().First(match);

    /// <summary>A mouse click in the middle of the control, as a user gives it.</summary>
    protected static void Click(Window window, Control control)
    {
        // Maps the control's centre into window coordinates. The ! and .Value throw if the control
        // cannot be translated to the window.
        var middle = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // The press and release are hit-tested at a window point, so whatever control lies on top
        // at that point receives them.
        window.MouseDown(middle, MouseButton.Left);
        window.MouseUp(middle, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static string FindStubsBin()
    {
        // Walks up from the test output folder through each parent, so the depth of the build
        // output does not matter.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "stubs", "bin");
            if (Directory.Exists(bin)) return bin;
        }
        throw new DirectoryNotFoundException("stubs/bin not found above " + AppContext.BaseDirectory);
    }
}
