using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class AutostartTests : Sandbox
{
    private string TaskFile => StandIn("tasks", "WindowsNotificationFixer.xml");

    private static CheckBox AutostartBox(Window window)
        => Find<CheckBox>(window, c => (c.Content as string)?.StartsWith("Start with Windows") == true);

    private static void SaveAutostart(bool enabled) => ChangeSettings(s =>
    {
        s.AutostartEnabled = enabled;
        s.HeartbeatUrl = TestServer.Nowhere;
    });

    private static void CreateTask(string command)
        => Process.Start("schtasks.exe", ["/Create", "/F", "/TN", "WindowsNotificationFixer", "/SC", "ONLOGON",
            "/RL", "HIGHEST", "/TR", $"\"{command}\" --tray"]).WaitForExit();

    [AvaloniaFact]
    public void Ticking_the_option_registers_the_sign_in_task_and_unticking_removes_it()
    {
        var window = StartApp();
        var vm = (MainWindowViewModel)window.DataContext!;

        Click(window, AutostartBox(window));

        Assert.Contains("sign-in task registered", vm.LogText);
        var task = XDocument.Parse(File.ReadAllText(TaskFile));
        Assert.Single(task.Descendants(), e => e.Name.LocalName == "LogonTrigger");
        Assert.Equal(Environment.ProcessPath, task.Descendants().Single(e => e.Name.LocalName == "Command").Value);
        Assert.Equal("--tray", task.Descendants().Single(e => e.Name.LocalName == "Arguments").Value);
        Assert.Equal(new TaskSchedulerService.TaskInfo(true, true, true), TaskSchedulerService.QueryTask());
        Assert.True(SettingsService.Load().AutostartEnabled);

        Click(window, AutostartBox(window));

        Assert.False(File.Exists(TaskFile));
        Assert.False(SettingsService.Load().AutostartEnabled);
        Assert.Contains("sign-in task removed", vm.LogText);
    }

    [AvaloniaFact]
    public void Without_the_task_tool_the_option_springs_back_and_the_log_gives_the_exit_code()
    {
        var window = StartApp();
        var vm = (MainWindowViewModel)window.DataContext!;
        UseStubs(false);

        Click(window, AutostartBox(window));

        Assert.False(AutostartBox(window).IsChecked);
        Assert.Contains("Autostart change failed (exit 2).", vm.LogText);
        Assert.False(SettingsService.Load().AutostartEnabled);
    }

    [AvaloniaFact]
    public void At_start_the_task_is_made_to_match_the_setting()
    {
        SaveAutostart(true);
        CreateTask("/elsewhere/other.exe");
        new MainWindowViewModel().StopTimer();
        Assert.True(TaskSchedulerService.QueryTask().PointsAtThisExe);

        SaveAutostart(false);
        new MainWindowViewModel().StopTimer();
        Assert.False(TaskSchedulerService.QueryTask().Exists);
    }

    [AvaloniaFact]
    public void At_start_the_older_autostart_value_is_removed()
    {
        var run = StandIn("registry", "HKEY_CURRENT_USER", "Software", "Microsoft", "Windows", "CurrentVersion", "Run");
        Directory.CreateDirectory(run);
        File.WriteAllText(Path.Combine(run, "WindowsNotificationFixer"), "\"C:\\old.exe\"");
        File.WriteAllText(Path.Combine(run, "SomethingElse"), "\"C:\\keep.exe\"");

        new MainWindowViewModel().StopTimer();

        Assert.False(File.Exists(Path.Combine(run, "WindowsNotificationFixer")));
        Assert.True(File.Exists(Path.Combine(run, "SomethingElse")));
    }

    [Fact]
    public void Run_once_quiet_makes_the_task_match_the_settings_and_exits_by_the_result()
    {
        SaveAutostart(true);
        Assert.Equal(0, Program.Main([Program.ArgRunOnceQuiet]));
        Assert.True(TaskSchedulerService.QueryTask().PointsAtThisExe);

        SaveAutostart(false);
        Assert.Equal(0, Program.Main([Program.ArgRunOnceQuiet]));
        Assert.False(TaskSchedulerService.QueryTask().Exists);
        // Removing a task that is not there succeeds too.
        Assert.Equal(0, Program.Main([Program.ArgRunOnceQuiet]));

        UseStubs(false);
        Assert.Equal(1, Program.Main([Program.ArgRunOnceQuiet]));
    }
}
