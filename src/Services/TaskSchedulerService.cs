using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace WindowsNotificationFixer.Services;

/// <summary>
/// The sign-in task that starts this executable in the tray, kept through Task Scheduler's command
/// line tool.
/// </summary>
public static class TaskSchedulerService
{
    public const string TaskName = "WindowsNotificationFixer";

    public sealed record TaskResult(bool Success, int ExitCode, string StdErr);

    public sealed record TaskInfo(bool Exists, bool IsLogonTask, bool PointsAtThisExe);

    public static TaskResult InstallLogonTask()
        => Change(() => Run("/Create", "/F", "/TN", TaskName, "/SC", "ONLOGON", "/RL", "HIGHEST",
            "/TR", $"\"{Environment.ProcessPath}\" {Program.ArgTray}"));

    /// <summary>Also succeeds when there is no such task.</summary>
    public static TaskResult Uninstall()
        => Change(() => Run("/Query", "/TN", TaskName).Success
            ? Run("/Delete", "/F", "/TN", TaskName)
            : new TaskResult(true, 0, ""));

    public static TaskInfo QueryTask()
    {
        try
        {
            var output = ProcessRunner.Run("schtasks.exe", "/Query", "/TN", TaskName, "/XML");
            if (output.ExitCode != 0) return new TaskInfo(false, false, false);

            var task = XDocument.Parse(output.StdOut.Trim());
            bool isLogonTask = task.Descendants().Any(e => e.Name.LocalName == "LogonTrigger");
            var command = task.Descendants().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim().Trim('"');
            return new TaskInfo(true, isLogonTask,
                string.Equals(command, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return new TaskInfo(false, false, false);
        }
    }

    private static TaskResult Run(params string[] arguments)
    {
        var output = ProcessRunner.Run("schtasks.exe", arguments);
        return new TaskResult(output.ExitCode == 0, output.ExitCode, output.StdErr);
    }

    /// <summary>A tool that cannot be started fails with the system's error code.</summary>
    private static TaskResult Change(Func<TaskResult> change)
    {
        try
        {
            return change();
        }
        catch (Win32Exception ex)
        {
            return new TaskResult(false, ex.NativeErrorCode, ex.Message);
        }
    }
}
