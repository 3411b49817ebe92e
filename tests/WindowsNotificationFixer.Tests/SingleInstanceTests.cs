/*
 * Tests the single-instance lock. While the first copy holds it, an acquisition from another
 * thread fails, and NotifyExisting brings back the first copy's hidden window. Once the lock is
 * released, acquiring it succeeds again.
 */
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using WindowsNotificationFixer.Services;
using Xunit;

namespace WindowsNotificationFixer.Tests;

public class SingleInstanceTests : Sandbox
{
    /// <summary>A launch in a thread of its own, as another copy would be.</summary>
    private static Task<bool> LaunchAnotherCopy() => Task.Run(() =>
    {
        // The ?. covers a null lock, and disposing releases a lock this attempt did acquire.
        var acquired = SingleInstance.TryAcquire(out var instanceLock);
        instanceLock?.Dispose();
        return acquired;
    });

    [AvaloniaFact]
    public async Task A_second_launch_brings_back_the_hidden_window_of_the_first()
    {
        // Set before StartApp, so the window starts hidden as the next assertion expects.
        ChangeSettings(s => s.StartMinimized = true);
        var window = StartApp();
        Assert.False(window.IsVisible);

        Assert.True(SingleInstance.TryAcquire(out var firstCopy));
        try
        {
            Assert.False(await LaunchAnotherCopy());
            // Signals from a pool thread. WaitUntil pumps the dispatcher so the request to show
            // the window is handled.
            await Task.Run(SingleInstance.NotifyExisting);
            await WaitUntil(() => window.IsVisible);
        }
        finally
        {
            // The finally releases the lock even if an assertion fails, so the last check and
            // later tests can acquire it.
            firstCopy!.Dispose();
        }

        Assert.True(await LaunchAnotherCopy());
    }
}
