using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Protocol;

/// <summary>
/// Notification-driven, dedicated-task, process-safe file-based
/// protocol-request listener.
/// </summary>
internal static class ProtocolWatcher
{
   /// <summary>
   /// Keyed on full path, case-insensitive, so the watcher and the periodic scan reporting the same
   /// file queue it once; the entry is removed only after processing ends.
   /// </summary>
   private static readonly ConcurrentDictionary<string, byte> Pending = new(StringComparer.OrdinalIgnoreCase);
   /// <summary>
   /// Unbounded with one reader: watcher callbacks, the scan timer and Start all write, while only
   /// ProcessQueueAsync reads, so requests are handled one at a time.
   /// </summary>
   private static readonly Channel<string> Queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
   {
      SingleReader = true,
      SingleWriter = false
   });
   /// <summary>
   /// Throws on invalid bytes instead of substituting, so a DecoderFallbackException marks a
   /// malformed payload for deletion.
   /// </summary>
   private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
   private static FileSystemWatcher watcher;
   private static CancellationTokenSource cancellation;
   private static Task processor;
   private static Task scanner;
   private static int started;

   public delegate void ProtocolTriggeredHandler(string payload);

   public static event ProtocolTriggeredHandler ProtocolTriggered;

   public static void Start()
   {
      // A second Start while running is a no-op; Stop resets the flag to 0 so Start can run again.
      if (Interlocked.Exchange(ref started, 1) == 1)
      {
         return;
      }

      Directory.CreateDirectory(ProtocolConstants.DirectoryPath);
      cancellation = new CancellationTokenSource();
      watcher = new FileSystemWatcher(ProtocolConstants.DirectoryPath, "*.uri")
      {
         IncludeSubdirectories = false,
         NotifyFilter = NotifyFilters.FileName,
         InternalBufferSize = 16 * 1024
      };
      watcher.Created += OnCreated;
      watcher.Renamed += OnRenamed;
      watcher.Error += OnWatcherError;
      watcher.EnableRaisingEvents = true;
      processor = Task.Run(() => ProcessQueueAsync(cancellation.Token));
      scanner = Task.Run(() => ScanLoopAsync(cancellation.Token));
      // Deliver requests that arrived while Gaea was starting.
      Scan();
   }

   public static void Stop()
   {
      if (Interlocked.Exchange(ref started, 0) == 0)
      {
         return;
      }

      if (watcher != null)
      {
         watcher.EnableRaisingEvents = false;
         watcher.Created -= OnCreated;
         watcher.Renamed -= OnRenamed;
         watcher.Error -= OnWatcherError;
         watcher.Dispose();
         watcher = null;
      }
      // Cancelling makes the processor restore a request in flight to its original name rather
      // than delete or retry it.
      cancellation?.Cancel();
   }

   private static void OnCreated(object sender, FileSystemEventArgs e) => Enqueue(e.FullPath);

   private static void OnRenamed(object sender, RenamedEventArgs e)
   {
      // Retries renamed back from a claim are left to the periodic scan.
      if (!e.OldFullPath.EndsWith(".processing", StringComparison.OrdinalIgnoreCase))
      {
         Enqueue(e.FullPath);
      }
   }

   private static void OnWatcherError(object sender, ErrorEventArgs e)
   {
   }

   /// <summary>
   /// Queues one request. Pending is keyed on the full path, so a repeated
   /// notification cannot double-queue.
   /// </summary>
   private static void Enqueue(string path)
   {
      if (!path.EndsWith(".uri", StringComparison.OrdinalIgnoreCase))
      {
         return;
      }

      // If the write fails the path is dropped from Pending so a later scan can queue it again.
      if (Pending.TryAdd(path, 0) && !Queue.Writer.TryWrite(path))
      {
         Pending.TryRemove(path, out _);
      }
   }

   private static void Scan()
   {
      try
      {
         string directory = ProtocolConstants.DirectoryPath;
         // Recovery runs first so files freed from dead claimants are enumerated as *.uri in the
         // same pass.
         RecoverAbandonedRequests();
         foreach (string path in Directory.EnumerateFiles(directory, "*.uri"))
         {
            Enqueue(path);
         }
      }
      catch (Exception)
      {
      }
   }

   private static async Task ScanLoopAsync(CancellationToken token)
   {
      using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
      try
      {
         // The 5 second rescan also picks up requests whose notifications were missed or whose
         // retry files were renamed back in.
         while (await timer.WaitForNextTickAsync(token))
         {
            Scan();
         }
      }
      catch (OperationCanceledException)
      {
      }
   }

   private static async Task ProcessQueueAsync(CancellationToken token)
   {
      try
      {
         await foreach (string path in Queue.Reader.ReadAllAsync(token))
         {
            try
            {
               await ProcessRequestAsync(path, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
               return;
            }
            catch (Exception)
            {
            }
            finally
            {
               // Runs on every outcome, including cancellation, so the path can be queued again
               // later.
               Pending.TryRemove(path, out _);
            }
         }
      }
      catch (OperationCanceledException)
      {
      }
   }

   private static async Task ProcessRequestAsync(string path, CancellationToken token)
   {
      // An atomic rename is the claim: exactly one process can move the path
      // away, and every terminal outcome (delete on success or invalid
      // content, restore on cancellation, bounded retry on failure) must be
      // able to find the claimed file again.
      string claimedPath = $"{path}.{Environment.ProcessId}.processing";
      try
      {
         // Failure means another process or an earlier pass already claimed or removed the file;
         // that is not an error here.
         File.Move(path, claimedPath);
      }
      catch (IOException)
      {
         return;
      }
      catch (UnauthorizedAccessException)
      {
         return;
      }

      try
      {
         token.ThrowIfCancellationRequested();

         // Reject absurd files before reading them into memory.
         var info = new FileInfo(claimedPath);
         // Sizes over 64 KiB are deleted unread; IsValidUri separately caps the text at 16384
         // characters.
         if (info.Length > 65536)
         {
            File.Delete(claimedPath);
            return;
         }

         string uri = await File.ReadAllTextAsync(claimedPath, StrictUtf8, token);

         if (!IsValidUri(uri))
         {
            File.Delete(claimedPath);
            return;
         }

         Dispatcher dispatcher = System.Windows.Application.Current?.Dispatcher;
         if (dispatcher == null)
         {
            // Thrown so the general handler counts this as a retryable failure and not as bad
            // content.
            throw new InvalidOperationException("WPF dispatcher is unavailable.");
         }

         // With no handler the request goes to a retry instead of being deleted.
         await dispatcher.InvokeAsync(() =>
         {
            if (ProtocolTriggered == null)
            {
               throw new InvalidOperationException("No protocol handler registered.");
            }

            ProtocolTriggered.Invoke(uri);
         });

         // Deleted only after the handler returns without throwing, so a throwing handler also
         // leads to a retry.
         File.Delete(claimedPath);
      }
      catch (OperationCanceledException) when (token.IsCancellationRequested)
      {
         RestoreRequest(claimedPath, path);
         return;
      }
      catch (FormatException)
      {
         DeleteQuietly(claimedPath);
      }
      catch (InvalidDataException)
      {
         DeleteQuietly(claimedPath);
      }
      catch (System.Text.DecoderFallbackException)
      {
         DeleteQuietly(claimedPath);
      }
      catch (Exception)
      {
         RetryRequest(claimedPath, path);
      }
   }

   /// <summary>
   /// A gaea:// URI of bounded length.
   /// </summary>
   private static bool IsValidUri(string uri)
   {
      return uri.Length > "gaea://".Length
             && uri.Length <= 16384
             && uri.StartsWith("gaea://", StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Puts a claimed request back so the 5 second scan delivers it, up to
   /// three attempts; otherwise it is deleted so a deliverable-but-unhandled
   /// request cannot loop forever. The retry count lives in the file name, so
   /// it survives the process.
   /// </summary>
   private static void RetryRequest(string claimedPath, string originalPath)
   {
      try
      {
         string name = Path.GetFileName(originalPath);
         int attempt = 0;

         // Read any .retryN before the .uri extension.
         int marker = name.LastIndexOf(".retry", StringComparison.OrdinalIgnoreCase);
         if (marker >= 0)
         {
            // 6 is the length of ".retry"; the slice stops 4 short of the end to skip ".uri".
            // "req.retry1.uri" gives attempt 1.
            int start = marker + 6;
            _ = int.TryParse(name.Substring(start, name.Length - 4 - start), out attempt);
         }

         attempt++;
         // Attempts go 0, 1, 2; the third failure deletes, so a request gets at most three
         // deliveries.
         if (attempt >= 3)
         {
            DeleteQuietly(claimedPath);
            return;
         }

         // Any old .retryN is dropped so suffixes never pile up: "req.retry1.uri" becomes
         // "req.retry2.uri".
         string stripped = marker >= 0 ? name[..marker] : Path.GetFileNameWithoutExtension(name);

         string destination = Path.Combine(
            ProtocolConstants.DirectoryPath, $"{stripped}.retry{attempt}.uri");
         File.Move(claimedPath, destination);
      }
      catch (Exception)
      {
      }
   }

   /// <summary>
   /// Cancellation is not a payload failure: the file returns to its original
   /// name so the next launch or scan delivers it.
   /// </summary>
   private static void RestoreRequest(string claimedPath, string originalPath)
   {
      try
      {
         if (File.Exists(claimedPath))
         {
            File.Move(claimedPath, originalPath);
         }
      }
      catch (IOException)
      {
      }
   }

   /// <summary>
   /// A prior Gaea instance may have died mid-delivery; the claimed file still
   /// holds the payload, so return it to *.uri for redelivery instead of
   /// stranding it under the processing extension forever. A claim owned by a
   /// still-running process is left alone.
   /// </summary>
   private static void RecoverAbandonedRequests()
   {
      string directory = ProtocolConstants.DirectoryPath;
      foreach (string path in Directory.EnumerateFiles(directory, "*.processing"))
      {
         try
         {
            // Name: <request>.uri.<pid>.processing
            string[] parts = Path.GetFileName(path).Split('.');
            // parts[^2] is the process id; files that do not follow the claim pattern are skipped.
            if (parts.Length < 4 || !int.TryParse(parts[^2], out int claimantProcessId))
            {
               continue;
            }

            if (IsProcessRunning(claimantProcessId))
            {
               continue;
            }

            // Cutting from the last ".<pid>.processing" gives back the exact claimed name,
            // including any .retryN.
            string restored = path[..path.LastIndexOf($".{claimantProcessId}.processing",
               StringComparison.OrdinalIgnoreCase)];
            File.Move(path, restored);
         }
         catch (IOException)
         {
         }
         catch (UnauthorizedAccessException)
         {
         }
      }
   }

   private static bool IsProcessRunning(int pid)
   {
      try
      {
         using Process process = Process.GetProcessById(pid);
         return !process.HasExited;
      }
      catch (ArgumentException)
      {
         // GetProcessById throws ArgumentException when no process has that id.
         return false;
      }
      catch (InvalidOperationException)
      {
         return false;
      }
   }

   private static void DeleteQuietly(string path)
   {
      try
      {
         File.Delete(path);
      }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
      }
   }
}
