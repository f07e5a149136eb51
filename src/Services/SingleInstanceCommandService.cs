/*
 * Receives the command-line arguments of a later launch over a named pipe limited to the current
 * user, and raises CommandReceived with them. Start runs one listen loop on the thread pool. Each
 * pass opens a single-client server pipe, waits for a connection, reads one UTF-8 line holding a
 * JSON string array, raises the event, then disposes the pipe and opens a new one.
 * TrySendToRunningInstance is the client side: it writes that same JSON line. Dispose cancels the
 * shared token, which ends the loop.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DesktopStream.Services;

/// <summary>
/// Servidor de una sola instancia: recibe por una tubería con nombre los argumentos de una
/// nueva invocación y los entrega mediante el evento CommandReceived. La escucha se ejecuta
/// en un hilo del grupo de subprocesos.
/// </summary>
public sealed class SingleInstanceCommandService : IDisposable
{
    private const string PipeName = "DesktopStream.CommandPipe.v1";
    private readonly CancellationTokenSource _cts = new();
    private Task? _listenTask;
    public event Action<string[]>? CommandReceived;
    public void Start()
    {
        // A second call is ignored, so only one listen loop ever runs.
        if (_listenTask is not null) return;
        _listenTask = Task.Run(ListenLoopAsync);
    }
    private async Task ListenLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // The pipe allows one client at a time and is recreated on every pass, because
                // each one is disposed after a single message.
                var pipe = new NamedPipeServerStream(PipeName,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await using (pipe)
                {
                    await pipe.WaitForConnectionAsync(_cts.Token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                    string? payload = await reader.ReadLineAsync(_cts.Token);
                    // An empty line still ends this pass: the pipe is disposed and the loop waits
                    // for the next client.
                    if (string.IsNullOrWhiteSpace(payload)) continue;
                    // The JSON literal "null" becomes an empty array. Malformed JSON throws, and
                    // the general catch below logs it.
                    string[] args = JsonSerializer.Deserialize<string[]>(payload) ?? Array.Empty<string>();
                    // Handlers run on the listener's pool thread, not on the caller of Start.
                    CommandReceived?.Invoke(args);
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                LoggingService.Warn("Canal de instancia única: " + ex.Message);
                // The pause stops a tight retry loop when pipe creation keeps failing.
                // Cancellation during the pause is swallowed, and the while condition then ends
                // the loop.
                try { await Task.Delay(250, _cts.Token); } catch { }
            }
        }
    }
    public static bool TrySendToRunningInstance(string[] args, int timeoutMs = 1500)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            // If no server accepts within timeoutMs (1500 ms by default), Connect throws and the
            // method returns false.
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            // The newline ends the server's ReadLineAsync. AutoFlush sends the line before the
            // writer is disposed, and UTF8Encoding(false) writes no BOM.
            writer.WriteLine(JsonSerializer.Serialize(args));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits up to 500 ms for the loop to finish and ignores any error from it.
        try { _listenTask?.Wait(500); } catch { }
        _cts.Dispose();
    }
}
