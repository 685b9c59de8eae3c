/*
 * Runs as a hidden watcher that ties two processes together, taking their ids from the first two
 * command-line arguments, where a second id of zero means there is no partner. Exit events and a
 * 2.5-second poll both end the watcher, killing the surviving process when one side has gone.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Timers;
using System.Windows;

namespace Gaea.Observer;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    Process p;
    int pid;

    Process u;
    int uid;

    /// <summary>
    /// The interval is in milliseconds, and Elapsed fires on a pool thread rather than the UI
    /// thread.
    /// </summary>
    private Timer monitor = new(2500);

    public MainWindow()
    {
        InitializeComponent();
        this.Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Hiding on load keeps the window off screen for the whole run.
        this.Hide();

        string[] args = Environment.GetCommandLineArgs();

        // Index 0 is the program path, so two ids need at least three entries.
        if (args == null || args.Length < 3)
        {
            Application.Current.Shutdown();
            return;
        }

        pid = int.Parse(args[1]);
        uid = int.Parse(args[2]);

        try
        {
            p = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            Application.Current.Shutdown();
            return;
        }
        // With a zero second id, u stays null.
        if (uid != 0)
            u = Process.GetProcessById(uid);

        if (p == null && u == null) Application.Current.Shutdown();

        p.Exited += P_Exited;
        if(uid != 0)
        {
            u.Exited += U_Exited;
            u.EnableRaisingEvents = true;
        }

        monitor.Elapsed += Monitor_Elapsed;
        monitor.Start();
    }

    private void U_Exited(object sender, EventArgs e)
    {
        p.Kill();
        monitor.Stop();
        Environment.Exit(0);
    }

    private void P_Exited(object sender, EventArgs e)
    {
        u.Kill();
        monitor.Stop();
        Environment.Exit(0);
    }

    private void Monitor_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Without a partner, u is null and this branch exits first, so the next block never
        // dereferences a null u.
        if(p.HasExited && (u == null || u.HasExited))
        {
            monitor.Stop();
            Environment.Exit(0);
        }

        if(p.HasExited)
        {
            u.Kill();   
            Environment.Exit(0);
        }
    }
}
