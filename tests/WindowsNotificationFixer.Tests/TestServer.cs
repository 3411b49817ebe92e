/*
 * Runs an HttpListener on a free loopback port. A background loop answers each request with the
 * same bytes and records its path and query under a lock. Dispose closes the listener, which ends
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WindowsNotificationFixer.Tests;

/// <summary>
/// A local web server that answers every request with one body and records the paths asked for.
/// </summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _requests = new();

    public TestServer(string body)
    {
        // The port comes from FreePort. The trailing slash is needed because HttpListener prefixes
        // must end with one.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serving task is discarded, so the constructor returns as soon as the listener has
        // started.
        _ = ServeAsync(Encoding.UTF8.GetBytes(body));
    }

    public string Url { get; }

    public string[] Requests
    {
        // A locked copy gives callers a snapshot while the loop may still be adding.
        get { lock (_requests) return _requests.ToArray(); }
    }

    /// <summary>An address where nothing listens.</summary>
    public static string Nowhere => $"http://127.0.0.1:{FreePort()}/";

    public void Dispose() => _listener.Close();

    /// <summary>
    /// The loop ends only by an exception. After Close, IsListening is false and the filter
    /// swallows it, while an exception thrown while still listening passes the filter and escapes
    /// into the discarded task.
    /// </summary>
    private async Task ServeAsync(byte[] body)
    {
        try
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                // The path is recorded before the reply is sent, so once a client has its answer,
                // Requests already includes it.
                lock (_requests) _requests.Add(context.Request.Url!.PathAndQuery);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (Exception) when (!_listener.IsListening)
        {
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port. The probe is stopped when the using scope
        // ends, and only the number is kept.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
