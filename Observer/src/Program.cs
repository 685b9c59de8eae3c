/*
 * Either stores a custom-scheme URI in a file under the roaming application data folder, or
 * watches two processes by ID and kills both as soon as either exits, then quits. Exit events and
 * a 2.5-second poll both lead to TerminateAll, and the console key wait keeps Main alive while
 * those callbacks fire on other threads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;

class ProcessMonitor
{
    private static Process process1;
    private static Process process2;
    private static System.Timers.Timer checkTimer;

    static void Main(string[] args)
    {
        if (Environment.CommandLine.Contains("gaea://"))
        {
            // Only args[0] is written, replacing any earlier file content, and the directory must
            // already exist or WriteAllText throws.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalsaTec", "Gaea", "2.0", "temp.uri"), args[0]);
            return;
        }
        else if (args.Length < 2)
        {
            Console.WriteLine("Insufficient arguments provided.");
            return;
        }

        // Get processes based on process IDs
        process1 = FindProcessById(int.Parse(args[0]));
        process2 = FindProcessById(int.Parse(args[1]));

        // Attach event handlers for process exit
        process1.EnableRaisingEvents = true;
        process2.EnableRaisingEvents = true;
        process1.Exited += (sender, e) => TerminateAll();
        process2.Exited += (sender, e) => TerminateAll();

        // Start timer to check process status
        checkTimer = new System.Timers.Timer(2500);
        checkTimer.Elapsed += CheckProcessStatus;
        checkTimer.Start();

        Console.WriteLine("Monitoring started. Press any key to exit.");
        Console.ReadKey();
    }

    private static Process FindProcessById(int id)
    {
        try
        {
            return Process.GetProcessById(id);
        }
        catch
        {
            Console.WriteLine($"Failed to find process with ID {id}.");
            // Exit ends the process, so callers never receive the null return.
            Environment.Exit(1);
            return null;
        }
    }

    private static void TerminateAll()
    {
        process1?.Kill();
        process2?.Kill();

        checkTimer.Stop();
        Console.WriteLine("Processes terminated. Exiting.");
        Environment.Exit(0);
    }

    private static void CheckProcessStatus(object sender, System.Timers.ElapsedEventArgs e)
    {
        // The poll acts only when both processes have exited, since a single exit is already
        // handled by the Exited events.
        if ((process1?.HasExited ?? true) && (process2?.HasExited ?? true))
        {
            TerminateAll();
        }
    }
}
