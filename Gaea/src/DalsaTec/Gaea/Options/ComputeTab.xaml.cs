/*
 * Builds the compute-device page of the options dialog. It groups the backends reported by the
 * engine under each device name and shows one checkbox per backend, with a benchmark score read
 * from Benchmark.json. Ticking or clearing a box activates or deactivates that backend at once,
 * and SaveSettings later copies the active IDs into the user settings. Device scanning runs on a
 * background task, and all control updates go back through the Dispatcher. In CPU-only mode the
 * tab shows only a notice and a button that deletes the cpuonly.dat marker file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Resources.Localization;
using Serilog;
using static DalsaTec.Gaea.Engine.Sycl;



namespace DalsaTec.Gaea.Options;

public partial class ComputeTab : UserControl, IOptionsTab
{

    public ComputeTab()
    {
        InitializeComponent();
        
        
    }

    
    /// <summary>
    /// The checkbox states come from GetActiveDevices at scan time, so reopening the tab reflects
    /// whatever is active right now.
    /// </summary>
    public void LoadSettings()
    {
        LoadBackends();
    }

    public void SaveSettings()
    {
        // In CPU-only mode no backend checkboxes exist, so the stored backend list is left
        // untouched.
        if (O.Arguments.CPUOnly)
        {
            return;
        }
        SaveBackends();
    }
    
    /// <summary>
    /// Reset is not supported on this tab; it only informs the user.
    /// </summary>
    public void ResetDefaults()
    {
        MboxService.MBox(this, Messages.Settings_CannotReset_Msg, "Gaea");
    }

    private void LoadBackends()
    {
        // Queued through the Dispatcher rather than set directly; the background task below
        // replaces this text once the list is built.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            consoleXPU.Text = "Please wait, scanning compute devices...";
        });
        if (O.Arguments.CPUOnly)
        {
            
            // CPU-only branch: a notice plus a restart button replace the device list, and no scan
            // is done.
            backends.Children.Add(new StackPanel()
            {
                Margin = new Thickness(0, 0, 0, 16),
                Children =
                {
                    new TextBlock()
                    {
                        Text = "Gaea is in CPU-only mode to provide maximum stability. You can turn it off to use additional devices such as GPU for faster processing.\n\nIf you face any issues, you can go back to CPU-only mode through the Gaea Diagnostics application.",
                        Margin = new Thickness(8),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new Button()
                    {
                        Content = "Restart Gaea with all devices enabled!",
                        Foreground = WPF.GetBrush(BrushName.Red),
                        FontSize = 11,
                        Style = (Style)FindResource("Button-IconText-Bordered"),
                        Tag = "alert-circle",
                        Margin = new Thickness(4),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        
                    }.AndAlso(x => x.Click += (_, _) =>
                    {
                        // Removing the marker file does not switch modes in place; the user is
                        // asked to restart Gaea.
                        File.Delete(Paths.Data + "\\cpuonly.dat");
                        MboxService.MBox(this, Messages.Compute_RestartGaea_Msg, Messages.Compute_RestartGaea_Title, MessageBoxButton.OK, QTaskDialogIcon.Warning);
                    })
                }
            });

            // Benchmarking and the scan console are hidden because there is no device list to
            // score or report on.
            WPF.Collapse(btnBenchmark);
            WPF.Collapse(consoleXPU);
            return;
        }

        
        
        try
        {
            // The scan runs on a thread-pool task so the dialog stays responsive. Controls belong
            // to the UI thread, so each change inside goes through Dispatcher.BeginInvoke.
            Task.Run(() =>
            {
                string problems;
                var supportedBackends = GetAvailableDevices(out problems);
                // Keyed by Id so each checkbox can look up its initial state; ToDictionary throws
                // if two active devices share an Id.
                var activeBackends = GetActiveDevices().ToDictionary(x => x.Id);
                var scores = new Dictionary<string,double>();
                if (!string.IsNullOrEmpty(problems))
                {
                    Dispatcher.BeginInvoke(DispatcherPriority.Render, () => { consoleXPU.AppendText(problems); });
                }

                // If Benchmark.json is missing or unreadable the exception is swallowed and every
                // backend shows "Score: Unknown".
                try
                {
                    scores = JsonConvert.DeserializeObject<Dictionary<string, double>>(File.ReadAllText(Paths.Data + "\\Benchmark.json"));
                }
                catch (Exception)
                {
                }

                // DeserializeObject can yield null, for example when the file holds a literal
                // null, so an empty dictionary is restored here.
                scores ??= new Dictionary<string, double>();
                
                // Sorting descending on a bool puts CPU devices first. Distinct gives one group
                // per name even when several backends report the same device, e.g. [GPU-A/X,
                // CPU/X, GPU-A/Y] gives [CPU, GPU-A].
                var devices = supportedBackends.OrderByDescending(x=>x.DeviceType == DeviceType.Cpu).Select(x => x.DeviceName).Distinct();

            
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    backends.Children.Clear();
                    
                

                
                    foreach (var device in devices)
                    {
                        // Only the device type label uses this; the first backend with the
                        // matching name supplies it.
                        var d1 = supportedBackends.FirstOrDefault(x => x.DeviceName == device);
                        var p1 = new StackPanel()
                        {
                            Margin = new Thickness(0, 0, 0, 16),
                            Children =
                            {
                                new TextBlock()
                                {
                                    // Turns trademark markers into symbols, e.g. "Name(R)
                                    // Chip(TM)" becomes "Name® Chip™".
                                    Inlines = { new Run(device.Replace("(TM)","™").Replace("(R)","®")) { FontWeight = FontWeights.SemiBold}, new Run($" ({HumanDevice(d1.DeviceType)})")},
                                    Margin = new Thickness(8),
                                }
                            }
                        };
                        
                        foreach (var backend in supportedBackends.Where(x => x.DeviceName == device).OrderBy(x=>x.BackendName))
                        {
                            var score = " (Score: Unknown)";
                            if (scores.ContainsKey(backend.Id))
                            {
                                // The "0" format rounds to a whole number, e.g. 1234.6 shows as
                                // "(Score: 1235)".
                                score = $" (Score: {scores[backend.Id]:0})";
                            }
                            // Tag carries the backend Id that the check handlers read back.
                            var cb = new CheckBox()
                            {
                                Content = $"{backend.BackendName}{score}",
                                Tag = backend.Id,
                                BorderBrush = GetBG(backend),
                                IsChecked = activeBackends.ContainsKey(backend.Id),
                                Margin = new Thickness(8,4,8,4),
                                ToolTip = backend.Id
                            };

                            // CPU backends are shown ticked and locked whatever the active list
                            // says.
                            if (backend.DeviceType == DeviceType.Cpu)
                            {
                                cb.IsEnabled = false;
                                cb.IsChecked = true;
                                cb.FontWeight = FontWeights.SemiBold;
                            }
                            
                            p1.Children.Add(cb);
                            // This runs after the CPU block, so a backend needing a driver update
                            // is shown unticked and disabled even when it is a CPU.
                            if (backend.RequiresDriverUpdate)
                            {
                                cb.IsChecked = false;
                                cb.IsEnabled = false;

                                var b = new Button()
                                {
                                    Content = "Requires driver update",
                                    Foreground = WPF.GetBrush(BrushName.Red),
                                    FontSize = 11,
                                    Style = (Style)FindResource("Button-IconText-Bordered"),
                                    Tag = "alert-circle",
                                    Margin = new Thickness(4),
                                    HorizontalAlignment = HorizontalAlignment.Left,

                                };
                                b.Click += B_Click;
                                p1.Children.Add(b);
                            }
                            else
                            {
                                // Handlers are attached only after IsChecked is set, so building
                                // the list fires no activation or deactivation.
                                cb.Checked += C_Checked;
                                cb.Unchecked += C_Unchecked;
                            }

                            
                        }
                    
                        backends.Children.Add(p1);
                    }

                
                    consoleXPU.Text = "";
                });
            });

        }
        catch (Exception ex)
        {
            Log.Fatal("Failed to get devices when loading Options dialog.");
            MboxService.MBox(this, Messages.Compute_FailedToGetDevices_Msg, "Gaea");
        }

        
    }

    /// <summary>
    /// Opens the driver-update support page through explorer.exe.
    /// </summary>
    private static void B_Click(object? sender, RoutedEventArgs e)
    {
        Process.Start("explorer.exe","https://support.example/app-driverupdate");
    }

    private void BtnEnforce_OnClick(object sender, RoutedEventArgs e)
    {
        using var p = Process.Start("Gaea.Nv.exe");
        // Waits at most five seconds for the settings tool before reading its exit code; exit code
        // 0 counts as success, and a tool still running then counts as a failure.
        if (p.WaitForExit(5000) && p.ExitCode == 0)
        {
            MboxService.MBox(this, Messages.Compute_OptimalSettingsCreated_Msg, Messages.Compute_OptimalSettingsCreated_Title);
        }
        else
        {
            MboxService.MBox(this, Messages.Compute_OptimalSettingsFailed_Msg, "Gaea");
        }
        
    }

    /// <summary>
    /// Picks each checkbox border by device type. Accelerators share the CPU colour, and any other
    /// type uses the discrete-GPU colour.
    /// </summary>
    private Brush GetBG(DeviceInfo backend)
    {
        var bgb = backend.DeviceType switch
        {
            DeviceType.Cpu => "ParamsA-Color1",
            DeviceType.CpuAccelerated => "ParamsA-Color2",
            DeviceType.GpuIntegrated => "ParamsA-Color3",
            DeviceType.GpuDiscrete => "ParamsA-Color4",
            DeviceType.Accelerator => "ParamsA-Color1",
            _ => "ParamsA-Color4",
        };
        return (Brush) FindResource(bgb);
    }

    /// <summary>
    /// Text shown after the device name; CPU and CPU-accelerated both read "CPU".
    /// </summary>
    private static string HumanDevice(DeviceType deviceType)
    {
        return deviceType switch
        {
            DeviceType.Unknown => "Unknown",
            DeviceType.CpuAccelerated => "CPU",
            DeviceType.Cpu => "CPU",
            DeviceType.GpuIntegrated => "Integrated GPU",
            DeviceType.GpuDiscrete => "Discrete GPU",
            DeviceType.Accelerator => "Accelerator",
            _ => "Uknown"
        };

    }

    /// <summary>
    /// Deactivation takes effect immediately on uncheck rather than on save, and the wait cursor
    /// covers the call.
    /// </summary>
    private static void C_Unchecked(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        var id = (sender as CheckBox)!.Tag.ToString();
        Log.Debug("Deactivating: " + id);
        Device.TryDeactivate(id);
        Mouse.OverrideCursor = null;
    }

    
    /// <summary>
    /// Mirror of C_Unchecked: the backend whose Id is in the checkbox Tag is activated immediately.
    /// </summary>
    private static void C_Checked(object sender, RoutedEventArgs e)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        var id = (sender as CheckBox)!.Tag.ToString();
        Log.Debug("Activating: " + id);
        Device.TryActivate(id);
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Creates the Compute section if it is absent, then stores the Ids active at save time, which
    /// already include any toggles made on this tab.
    /// </summary>
    private static void SaveBackends()
    {
        User.Current.Compute ??= new Compute();
        User.Current.Compute.Backends = GetActiveDevices().Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Runs the Diagnostics benchmark and waits for it to exit before continuing on the UI thread.
    /// </summary>
    private void BtnBenchmark_OnClick(object sender, RoutedEventArgs e)
    {
        consoleXPU.Text = "Starting benchmark...\n";
        try
        {
            Process.Start("Diagnostics.exe", "--runbenchmark").WaitForExit();
            consoleXPU.AppendText("Benchmark completed.");
        }
        catch (Exception ex)
        {
            ex.LogError("Diagnostics could not be run when benchmarking.");
            consoleXPU.AppendText("Benchmark failed.");
        }

        // Rebuilds the list whether or not the benchmark succeeded, so scores are re-read from
        // Benchmark.json.
        LoadBackends();
    }
}
