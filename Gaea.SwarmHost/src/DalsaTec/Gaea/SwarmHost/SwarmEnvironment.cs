/*
 * Prepares the process to run as the swarm host: working directory, console encoding, crash and
 * exit hooks, licensing, logging, culture, preferences, compute devices and node modules, in that
 * order. InitializeAsync hooks static events to handlers that ShutdownSynchronously later removes.
 * Teardown is reached from DisposeAsync, from ProcessExit, or through Environment.Exit when a
 * fatal notice arrives. The _shutdown flag lets only the first of these unhook the handlers and
 * release the floating license.
 */
using System.Globalization;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.SwarmHost
{
   internal sealed class SwarmEnvironment : IAsyncDisposable
   {
      /// <summary>
      /// 0 until teardown starts, then 1; it is swapped atomically so teardown runs once.
      /// </summary>
      private int _shutdown;

      public async Task InitializeAsync(Arguments initialArgs)
      {
         var timer = System.Diagnostics.Stopwatch.StartNew();

         // Relative file paths then resolve against the executable's folder, wherever the process
         // was launched from.
         Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
         Console.OutputEncoding = System.Text.Encoding.UTF8;

         AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
         AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

         Session.LicenseType = ApplicationMode.Swarm;
         // A cpuonly.dat file in the data folder forces CPU-only mode, which LoadDevicesAsync
         // checks first.
         Preferences.DisableGpu = File.Exists(Paths.Data + "\\cpuonly.dat");

         Logging.Initialize(initialArgs.verbose, LoggingRole.SwarmHost);
         Logging.NotifyUser += Logging_NotifyUser;
         Session.LicenseStatusUpdated += Session_LicenseStatusUpdated;

         await Session.InitializeAsync().ConfigureAwait(false);

         // Ensure current culture is set.
         var culture = CultureInfo.GetCultureInfo("en-US");
         // The defaults cover threads created later; the already-running current thread needs its
         // culture set separately.
         CultureInfo.DefaultThreadCurrentCulture = culture;
         CultureInfo.DefaultThreadCurrentUICulture = culture;
         Thread.CurrentThread.CurrentCulture = culture;
         Thread.CurrentThread.CurrentUICulture = culture;

         // Either failure throws out of InitializeAsync before preferences, devices or modules are
         // loaded.
         if (Session.LicenseType is null)
         {
            throw new InvalidOperationException("License is not valid.");
         }
         else if (!Session.CanRunWhiteAntHost())
         {
            throw new InvalidOperationException("A higher edition is required to use SwarmHost.");
         }

         // A load failure is logged and retried with force: true, so start-up continues instead of
         // aborting.
         try
         {
            Preferences.Load();
         }
         catch (Exception ex) { Log.Error(ex, "Failed to load preferences."); Preferences.Load(force: true); }

         Sycl.Initialize();
         ImageMagick.ResourceLimits.LimitMemory(new ImageMagick.Percentage(90));
         Logging.SelfCheck();

         Console.WriteLine("Loading devices...");
         // This must follow Preferences.Load, because device selection reads the saved compute
         // backends.
         await LoadDevicesAsync().ConfigureAwait(false);

         // Load needed nodes.
         Session.LoadLocalModules();
         Session.LoadPlugin(new Gaea.Nodes.Plugin());

         timer.Stop();
         // With the en-US culture set above, 1234 ms prints as "1,234ms".
         Console.WriteLine($"Took {timer.ElapsedMilliseconds:###,###,###}ms to initialize.");
      }

      /// <summary>
      /// Picks CPU-only, the user's backends, or the default device. A missing Compute section or
      /// an empty backend list falls through to the default. It then logs the available devices and
      /// prints each active one.
      /// </summary>
      private static async Task LoadDevicesAsync()
      {
         if (Preferences.DisableGpu)
         {
            Log.Debug("  CPU Only mode");
            Log.Information("CPU Only mode");
         }
         else if (Session.LicenseType is not null && Preferences.SwarmHostPreferences.Compute?.Backends is { Count: > 0 })
         {
            Log.Information("Loading user preferred devices.");
            await SyclLoader.LoadBackendsAsync(Preferences.SwarmHostPreferences.Compute.Backends).ConfigureAwait(false);
         }
         else
         {
            Log.Information("Loading only default device.");
         }

         var available = Sycl.GetAvailableDevices();
         Log.Debug("Available Devices");
         foreach (var device in available.OrderBy(x => x.DeviceName).ThenBy(x => x.BackendName))
            Log.Debug("  {DeviceName} ({BackendName})", device.DeviceName, device.BackendName);

         Log.Debug("Active Devices");
         foreach (var device in Sycl.GetActiveDevices())
         {
            Console.WriteLine($"    Activated {device.DeviceName}...");
            Log.Debug("  {DeviceName} ({BackendName})", device.DeviceName, device.BackendName);
         }
      }

      private static void Session_LicenseStatusUpdated(string status)
      {
         Console.WriteLine(status);
      }

      /// <summary>
      /// Always prints a red warning; only when endSession is true does it log and exit with code
      /// 1, which raises ProcessExit and so runs teardown.
      /// </summary>
      private static void Logging_NotifyUser(string text, bool endSession)
      {
         Console.ForegroundColor = ConsoleColor.Red;
         Console.WriteLine("WARNING! " + text);
         Console.ResetColor();

         if (!endSession)
            return;

         Log.Information("Exiting environment. {Reason}", text);
         Environment.Exit(1);
      }

      /// <summary>
      /// Writes the buffered log messages to a time-stamped crash file, and also into the folder
      /// named by the console title when one is set. Every exception is swallowed so the handler
      /// cannot throw during a crash.
      /// </summary>
      private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
      {
         try
         {
            File.WriteAllText(Paths.Logs + "\\CRASH_SWARMHOST_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") +
                              ".txt", Engine.Logging.Messages);
            if (!string.IsNullOrWhiteSpace(Console.Title))
            {
               File.WriteAllText(Console.Title + "\\CRASH_LOG.txt", Engine.Logging.Messages);
            }
         }
         catch
         {
         }
      }

      private void CurrentDomain_ProcessExit(object sender, EventArgs e)
      {
         ShutdownSynchronously();
      }

      private void ShutdownSynchronously()
      {
         // Exchange returns the old value: the first caller sees 0 and proceeds, and later callers
         // see 1 and return.
         if (Interlocked.Exchange(ref _shutdown, 1) != 0)
            return;

         AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
         AppDomain.CurrentDomain.ProcessExit -= CurrentDomain_ProcessExit;
         Logging.NotifyUser -= Logging_NotifyUser;
         Session.LicenseStatusUpdated -= Session_LicenseStatusUpdated;

         try
         {
            // Blocks on the release because a ProcessExit handler cannot await. Failures are only
            // logged, so shutdown still completes.
            Session.ReleaseFloatingLicenseAsync(checkedOut: false).GetAwaiter().GetResult();
         }
         catch (Exception ex)
         {
            Log.Debug(ex, "Failed to release floating license during shutdown.");
         }
      }

      public ValueTask DisposeAsync()
      {
         ShutdownSynchronously();

         return ValueTask.CompletedTask;
      }
   }
}
