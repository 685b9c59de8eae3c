using System;
using System.Diagnostics;
using System.IO;
using System.Linq;using System.Threading;

namespace DalsaTec.Gaea.Protocol;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            return 1;
        }

        var uri = args[0];
        if (!IsValidUri(uri))
        {
            return 2;
        }

        try
        {
            Directory.CreateDirectory(ProtocolConstants.DirectoryPath);
            if (!WriteRequest(uri))
            {
                return 3;
            }

            EnsureGaeaRunning();
            return 0;
        }
        catch
        {
            return 4;
        }
    }

    private static bool IsValidUri(string uri)
    {
        return uri.Length <= ProtocolConstants.MaxUriLength
            && uri.Length > ProtocolConstants.Scheme.Length
            && uri.StartsWith(ProtocolConstants.Scheme, StringComparison.OrdinalIgnoreCase);
    }

    private static bool WriteRequest(string uri)
    {
        var directoryPath = ProtocolConstants.DirectoryPath;
        // Take stops the enumeration early, so a large backlog is never fully listed, and 100 or
        // more pending .uri files refuse the request.
        var pending = Directory.EnumerateFiles(directoryPath, "*.uri").Take(ProtocolConstants.MaxPendingRequests + 1).Count();
        if (pending >= ProtocolConstants.MaxPendingRequests)
        {
            return false;
        }

        var name = Guid.NewGuid().ToString("N");
        var temporaryPath = Path.Combine(directoryPath, $"{name}.tmp");
        var requestPath = Path.Combine(directoryPath, $"{name}.uri");
        try
        {
            // Writing under .tmp and then renaming means a file only gets the .uri extension once
            // its text is fully written.
            File.WriteAllText(temporaryPath, uri);
            File.Move(temporaryPath, requestPath);
            return true;
        }
        finally
        {
            // The temporary file still exists here only if the write or move failed, and delete
            // errors are swallowed so the original exception reaches Main.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
        }
    }

    private static bool IsGaeaRunning()
    {
        try
        {
            // Presence is detected only by whether the named mutex exists; it is opened and
            // disposed at once, never waited on.
            using var _ = Mutex.OpenExisting(ProtocolConstants.PresenceMutex);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    private static void EnsureGaeaRunning()
    {
        if (IsGaeaRunning())
        {
            return;
        }

        using var launch = new Mutex(false, ProtocolConstants.LaunchMutex);
        var locked = false;
        try
        {
            try
            {
                // An abandoned mutex still gives this thread ownership, so it counts as acquired;
                // on a 20 second timeout no launch is tried, though the request file is already
                // written.
                locked = launch.WaitOne(TimeSpan.FromSeconds(20));
            }
            catch (AbandonedMutexException)
            {
                locked = true;
            }

            if (!locked)
            {
                return;
            }

            // The check is repeated because the previous lock holder may have just started the
            // program.
            if (IsGaeaRunning())
            {
                return;
            }

            var executablePath = Path.Combine(AppContext.BaseDirectory, "Gaea.exe");
            if (!File.Exists(executablePath))
            {
                return;
            }

            var info = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
            };
            using var process = Process.Start(info);
            var stopwatch = Stopwatch.StartNew();
            // Holding the lock while polling every 100 ms for up to 15 seconds keeps waiting
            // invocations from launching a second copy before this one creates its presence mutex
            // or exits.
            while (stopwatch.Elapsed < TimeSpan.FromSeconds(15))
            {
                if (IsGaeaRunning())
                {
                    return;
                }

                if (process?.HasExited == true)
                {
                    return;
                }

                Thread.Sleep(100);
            }
        }
        finally
        {
            // ReleaseMutex is called only when this thread owns the mutex, since releasing one it
            // does not own throws.
            if (locked)
            {
                launch.ReleaseMutex();
            }
        }
    }
}

public static class ProtocolConstants
{
    public const string Scheme = "gaea://";
    public const string PresenceMutex = @"Local\DalsaTec.Gaea.Presence";
    public const string LaunchMutex = @"Local\DalsaTec.Gaea.ProtocolLaunch";
    public const int MaxUriLength = 16 * 1024;
    public const int MaxPayloadBytes = 256 * 1024;
    public const int MaxPendingRequests = 100;
    public const int MaxRetries = 3;
    public static readonly string DirectoryPath = Path.Combine(
        [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalsaTec", "Gaea", "3.0", "Protocol"]);
}
