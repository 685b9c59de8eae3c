/*
 * Lets only one process per app id act as primary: the process that creates the named mutex starts
 * a background named-pipe server, and later processes connect as clients, send their arguments as
 * a single line, and then print whatever the primary writes back. Argument arrays received by the
 * primary are passed to the callback. The primary can reply to the currently connected secondary
 * through a shared writer that is guarded by a lock. Dispose cancels the listen loop and releases
 * the mutex only if this instance owns it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
namespace DalsaTec.Gaea.SwarmHost;

public class SingleInstanceCommandListener : IDisposable
{
    /// <summary>
    /// The sender joins arguments with this character and the receiver splits on it, so ["run","x
    /// y"] travels as one line and arrives as the same two elements.
    /// </summary>
    private const char SeparatorChar = '\u001F';

    private readonly string _pipeName;
    private readonly Action<string[]> _onCommandReceived;
    private System.Threading.Mutex _mutex;
    private readonly bool _isPrimary;
    private CancellationTokenSource _cts;
    private StreamWriter? _pipeWriter;
    private readonly object _writerLock = new object();

    public bool IsPrimary => _isPrimary;

    public SingleInstanceCommandListener(string appId, Action<string[]> onCommandReceived)
    {
        _pipeName = appId + ".Pipe";
        _onCommandReceived = onCommandReceived;

        string mutexName = @"Global\" + appId + ".Mutex";
        // createdNew comes back true only for the first process to create the mutex; the Global\
        // prefix makes the name shared across sessions on Windows.
        _mutex = new System.Threading.Mutex(true, mutexName, out _isPrimary);

        if (_isPrimary)
        {
            _cts = new CancellationTokenSource();
            // Only the primary creates _cts, so it stays null on secondaries, and Dispose handles
            // that with a null check.
            _ = Task.Run(() => ListenForCommandsAsync(_cts.Token));
        }
    }

    public void SendToPrimaryAndListen(string[] args)
    {
        using var client =
            new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
        // Waits up to 2000 ms for the primary's pipe and throws a TimeoutException if none is
        // available.
        client.Connect(2000);

        using var writer = new StreamWriter(client) { AutoFlush = true };
        var reader = new StreamReader(client);

        writer.WriteLine(string.Join(SeparatorChar,args));
        Console.WriteLine("done!");

        // Blocks the caller until the primary closes the pipe (ReadLine returns null) or sends
        // "/exit", which ends this whole process with exit code 0.
        Task.Run(() =>
        {
            string? line = reader.ReadLine();
            while (line != null)
            {
                if (line.Equals("/exit", StringComparison.OrdinalIgnoreCase))
                {
                    reader.Dispose();
                    Environment.Exit(0);
                }

                Console.WriteLine(line);

                //read the next line
                line = reader.ReadLine();
            }
        }).Wait();
    }

    private async Task ListenForCommandsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A limit of one server instance means one secondary at a time; the loop creates a
            // fresh server after each client disconnects.
            var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(server);
                _pipeWriter = new StreamWriter(server) { AutoFlush = true };

                // Reads commands in the background while the loop below polls the connection state
                // every 100 ms.
                _ = Task.Run(async () =>
                {
                    while (!ct.IsCancellationRequested && server.IsConnected)
                    {
                        var line = await reader.ReadLineAsync(ct);
                        if (line != null)
                        {
                            var args = line.Split(SeparatorChar);
                            _onCommandReceived(args);
                        }
                    }
                }, ct);

                while (!ct.IsCancellationRequested && server.IsConnected)
                {
                    await Task.Delay(100, ct);
                }
            }
            finally
            {
                // Cleared under the same lock that SendToConnectedSecondary uses, so replies are
                // dropped until the next client connects.
                lock (_writerLock)
                    _pipeWriter = null;
                if (server != null)
                    await server.DisposeAsync();
            }
        }
    }

    public void SendToConnectedSecondary(string message)
    {
        // Does nothing when no secondary is connected.
        lock (_writerLock)
            _pipeWriter?.WriteLine(message);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // ReleaseMutex throws when called by a non-owner, so only the primary calls it.
        if (_isPrimary)
            _mutex?.ReleaseMutex();
        _mutex?.Dispose();
    }
}
