using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace DesktopStream.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData is $XDG_DATA_HOME on Linux; pointing it at a temp folder before any
    /// service reads it keeps settings, logs and the run marker out of the real profile.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        string root = Path.Combine(Path.GetTempPath(), "desktopstream-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch { } };
    }

    public static string NewTempFolder()
    {
        string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);
}

/// <summary>
/// An HttpListener on 127.0.0.1 and a free port that answers every request with the handler.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;
    public string Root { get; }
    public int Requests => Volatile.Read(ref _requests);

    public LoopbackServer(Action<HttpListenerContext> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Root);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                Interlocked.Increment(ref _requests);
                _ = Task.Run(() =>
                {
                    try { handle(context); } catch { }
                    finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }

    public static void Reply(HttpListenerContext context, int status, string contentType, string body)
        => Reply(context, status, contentType, Encoding.UTF8.GetBytes(body));

    public void Dispose() => _listener.Close();
}
