/*
 * Sets up the global Serilog logger to write every event, from Verbose up, to one file in the logs
 * folder. Each event is flushed at once, each file is capped at 1 GiB and 31 files are kept.
 */
using System;
using Serilog;
using Serilog.Events;

namespace DalsaTec.DetectDevices;

public static class Logging
{
    public static string Logfile = $@"{Paths.Logs}/Devices.txt";

    public static void Initialize()
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.File(Logfile, LogEventLevel.Verbose,
                  "{Level:u3} {Message:lj}{NewLine}{Exception}",
                  retainedFileCountLimit: 31,
                  buffered: false,
                  flushToDiskInterval: TimeSpan.Zero,
                  fileSizeLimitBytes: 1073741824)
            .CreateLogger();
    }
}
