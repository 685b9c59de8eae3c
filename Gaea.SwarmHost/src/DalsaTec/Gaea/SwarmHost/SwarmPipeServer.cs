/*
 * Runs a named-pipe command server. Each accepted connection reads one request, passes its
 * arguments to the injected handler, and streams the handler's output back as messages. It ends
 * with a Completed message carrying the exit code, and calls the shutdown callback if the result
 * asks for it. Running client tasks are kept by id and removed when they finish, so DisposeAsync
 * can wait for those still open.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;

namespace DalsaTec.Gaea.SwarmHost;

internal sealed class SwarmPipeServer : IAsyncDisposable
{
    private readonly string _pipeName;
    private readonly Func<string[], Action<string>, CancellationToken, Task<SwarmCommandResult>> _handler;
    private readonly Action _requestShutdown;
    private readonly ConcurrentDictionary<int, Task> _clients = new();
    private int _clientId;

    public SwarmPipeServer(
        string pipeName,
        Func<string[], Action<string>, CancellationToken, Task<SwarmCommandResult>> handler,
        Action requestShutdown)
    {
        _pipeName = pipeName;
        _handler = handler;
        _requestShutdown = requestShutdown;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // A new server instance is made for each loop; allowing the maximum number of
            // instances lets earlier clients keep running while the next connection is awaited.
            var server = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            try
            {
                await server.WaitForConnectionAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                // The unconnected instance is disposed before the exception is rethrown with its
                // original stack, so cancellation ends RunAsync with an exception rather than a
                // normal return.
                await server.DisposeAsync();
                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            var id = Interlocked.Increment(ref _clientId);
            var task = HandleClientAsync(server, cancellationToken);
            // The task is stored before the continuation is attached, so even a task that has
            // already finished is still removed.
            _clients[id] = task;
            // The continuation runs whether the client task succeeds, faults or is canceled.
            _ = task.ContinueWith(_ => _clients.TryRemove(id, out _), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        await using var serverStream = server;
        bool pipeWritable = true;
        // Serialises writes, because output callbacks can fire while another frame is still being
        // written, and the header and payload are written separately.
        var writeLock = new SemaphoreSlim(1, 1);

        async Task<bool> SendAsync(SwarmMessage message, CancellationToken token)
        {
            if (!pipeWritable)
                return false;

            await writeLock.WaitAsync(token);
            try
            {
                // Checked again after taking the lock, since a send that held the lock may have
                // found the pipe broken.
                if (!pipeWritable)
                    return false;

                await SwarmProtocol.WriteAsync(server, message, token);
                return true;
            }
            catch (IOException)
            {
                // Once a write fails, every later send returns false without touching the pipe.
                pipeWritable = false;
                return false;
            }
            catch (ObjectDisposedException)
            {
                pipeWritable = false;
                return false;
            }
            finally
            {
                writeLock.Release();
            }
        }

        // Each connection carries exactly one request; a failed read escapes this task without
        // sending Completed.
        var request = await SwarmProtocol.ReadAsync<SwarmRequest>(serverStream, cancellationToken);
        SwarmCommandResult exitCode;

        try
        {
            exitCode = await _handler(
                request.Arguments,
                text => { _ = SendAsync(SwarmMessage.Output(text), CancellationToken.None); },
                cancellationToken);
        }
        catch (Exception exception)
        {
            // A handler exception becomes an Error message and a Failed result, so the client
            // still gets Completed.
            await SendAsync(SwarmMessage.Error($"Swarm host error: {exception.Message}"), CancellationToken.None);
            exitCode = SwarmCommandResult.Failed;
        }

        await SendAsync(SwarmMessage.Completed(exitCode.ExitCode), CancellationToken.None);

        if (exitCode.ShouldExit)
        {
            // Runs only after the Completed send has been attempted.
            _requestShutdown();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Takes a snapshot, because finishing clients remove themselves from the dictionary.
        var clients = _clients.Values.ToArray();
        if (clients.Length > 0)
        {
            try
            {
                await Task.WhenAll(clients);
            }
            catch
            {
                // Abnormal client loss should not stop Swarm host shutdown.
            }
        }
    }
}
