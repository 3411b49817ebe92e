using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace WindowsNotificationFixer.Services;

/// <summary>
/// One running copy per user: a named mutex marks the running copy, and a named pipe carries a later
/// launch's signal to it.
/// </summary>
public static class SingleInstance
{
    private const string Name = "WindowsNotificationFixer.SingleInstance";

    // One copy per user across all of the user's sessions.
    private static readonly NamedWaitHandleOptions Scope = new() { CurrentUserOnly = true, CurrentSessionOnly = false };

    /// <summary>
    /// True for the first copy, which then listens for later launches until the lock is disposed.
    /// </summary>
    public static bool TryAcquire(out IDisposable? instanceLock)
    {
        instanceLock = null;
        var mutex = new Mutex(false, Name, Scope);
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The copy that held it was killed; the mutex is ours now.
            owned = true;
        }
        if (!owned)
        {
            mutex.Dispose();
            return false;
        }
        instanceLock = new InstanceLock(mutex);
        return true;
    }

    /// <summary>Asks the running copy to show its main window.</summary>
    public static void NotifyExisting()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(2000);
        }
        catch
        {
            // No running copy to tell; nothing else to do.
        }
    }

    private sealed class InstanceLock : IDisposable
    {
        private readonly Mutex _mutex;
        private readonly CancellationTokenSource _stop = new();

        public InstanceLock(Mutex mutex)
        {
            _mutex = mutex;
            _ = ListenAsync(_stop.Token);
        }

        private static async Task ListenAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    App.ShowMainWindow();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                GlobalErrorHandler.Report("Single-instance listener stopped", ex);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _mutex.ReleaseMutex();
            _mutex.Dispose();
        }
    }
}
