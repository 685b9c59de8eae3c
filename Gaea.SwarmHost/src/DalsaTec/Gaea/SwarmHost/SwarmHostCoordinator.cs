/*
 * Coordinates single-instance startup through a named mutex, so that one process becomes primary
 * and the others forward their command-line arguments to it over a named pipe. The primary calls
 * MarkReady once it is listening, and secondaries wait for that signal before connecting. A
 * secondary streams the primary's output to its console until it gets an exit code. If the primary
 * goes away and the mutex frees up, a waiting secondary takes ownership instead.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.SwarmHost;

internal sealed class SwarmHostCoordinator : IDisposable
{
    private readonly Mutex _mutex;
    /// <summary>
    /// Named events exist only on Windows; elsewhere readiness is a marker file in the temp folder.
    /// </summary>
    private readonly EventWaitHandle? _readyEvent;
    private readonly string _readyFile;
    private readonly string _pipeName;
    /// <summary>
    /// Once true it stays true until disposal, and TryAcquireMutex then returns true without
    /// waiting again.
    /// </summary>
    private bool _ownsMutex;

    public bool IsPrimary => _ownsMutex;

    public string PipeName => _pipeName;

    public SwarmHostCoordinator(string appId)
    {
        var mutexName = @"Global\" + appId + ".Mutex";
        var readyName = @"Global\" + appId + ".Ready";
        _pipeName = appId + ".Pipe";

        // The constructor does not take ownership here; ownership comes only from the zero-timeout
        // WaitOne in TryAcquireMutex.
        _mutex = new Mutex(false, mutexName);
        _readyEvent = OperatingSystem.IsWindows() ? new EventWaitHandle(false, EventResetMode.ManualReset, readyName) : null;
        _readyFile = Path.Combine(Path.GetTempPath(), appId + ".Ready");
        _ownsMutex = TryAcquireMutex();

        if (_ownsMutex)
        {
            // Clears any ready signal left behind by an earlier primary, so that secondaries do
            // not connect before this process calls MarkReady.
            ResetReady();
        }
    }

    public void MarkReady()
    {
        if (!_ownsMutex)
        {
            throw new InvalidOperationException("Only the primary SwarmHost can signal readiness.");
        }

        if (_readyEvent is null)
        {
            File.WriteAllText(_readyFile, Environment.ProcessId.ToString());
        }
        else
        {
            _readyEvent.Set();
        }
    }

    /// <summary>
    /// WaitOne(0) tests the event without blocking, and a manual-reset event stays signaled for
    /// every waiting secondary.
    /// </summary>
    private bool IsReady() => _readyEvent?.WaitOne(0) ?? File.Exists(_readyFile);

    private void ResetReady()
    {
        if (_readyEvent is null)
        {
            File.Delete(_readyFile);
        }
        else
        {
            _readyEvent.Reset();
        }
    }

    public async Task<ForwardResult> ForwardOrTakeOwnershipAsync(string[] args, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Retrying the mutex on each pass lets a secondary replace a primary that has exited.
            if (TryAcquireMutex())
            {
                _ownsMutex = true;
                ResetReady();
                return ForwardResult.BecamePrimary;
            }

            if (!IsReady())
            {
                await Task.Delay(250, cancellationToken);
                continue;
            }

            // A connect timeout or pipe failure is retried after 250 ms; other exceptions, such as
            // InvalidDataException, propagate to the caller.
            try
            {
                var exitCode = await ForwardAsync(args, cancellationToken);
                return new ForwardResult(true, exitCode);
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
            }

            await Task.Delay(250, cancellationToken);
        }
    }

    private async Task<int> ForwardAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var client = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);

        // Waits at most 1000 ms, after which ConnectAsync throws the TimeoutException that the
        // retry loop catches.
        await client.ConnectAsync(1000, cancellationToken);
        await SwarmProtocol.WriteAsync(client, new SwarmRequest { Arguments = args }, cancellationToken);

        while (true)
        {
            var message = await SwarmProtocol.ReadAsync<SwarmMessage>(client, cancellationToken);
            switch (message.Type)
            {
                case SwarmMessageType.Output:
                // Output and error text both go to standard output, and empty text is skipped.
                case SwarmMessageType.Error:
                    if (!string.IsNullOrEmpty(message.Text))
                    {
                        Console.WriteLine(message.Text);
                    }

                    break;

                case SwarmMessageType.Completed:
                    return message.ExitCode;

                default:
                    throw new InvalidDataException($"Unknown Swarm message type: {message.Type}.");
            }
        }
    }

    private bool TryAcquireMutex()
    {
        if (_ownsMutex)
        {
            return true;
        }

        try
        {
            if (!_mutex.WaitOne(0))
            {
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
        }

        _ownsMutex = true;
        return true;
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            // Clears readiness before releasing the mutex, so that secondaries do not forward to a
            // pipe that is shutting down.
            ResetReady();

            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
        }

        _readyEvent?.Dispose();
        _mutex.Dispose();
    }
}

internal readonly record struct SwarmCommandResult(int ExitCode, bool ShouldExit = false)
{
    /// <summary>
    /// Exit code 1 with ShouldExit left false.
    /// </summary>
    public static SwarmCommandResult Failed => new(1);
}
