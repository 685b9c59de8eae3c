/*
 * Builds the compute options tab, which lists compute devices by device group with one checkbox
 * per backend. LoadSettings and the benchmark button both rebuild the list through LoadBackends.
 * When Compute reports nothing available, LoadBackends shows a prompt with an enforce-GPU button
 * instead. Otherwise it gathers devices, active backends and scores on a background thread, then
 * builds the controls on the dispatcher. Checkbox toggles call the Manager at once, and
 * SaveSettings stores the IDs that Compute.Active() reports at save time.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Linq;
using DalsaTec.Gaea.Engine.Options;
using Gaea.Helpers;
using Gaea.Helpers.Options;
using DalsaTec.Gaea.Engine;
using System.Collections.Generic;
using Gaea;
using DalsaTec.Gaea.UI.Helpers;
using DalsaTec.Gaea.UI.User;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Sycl;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Gaea.UI.Controls.Ookii;

namespace DalsaTec.Gaea.Dialogs.Options
{
    /// <summary>
    /// Interaction logic for ComputeTab.xaml
    /// </summary>
    public partial class ComputeTab : UserControl, IOptionsTab
    {
        public ComputeTab()
        {
            InitializeComponent();
        }

        private static void B_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer", "https://docs.example/community/wiki/Intel-GPU-Accelerate");
        }

        /// <summary>
        /// Blocks the UI thread while the enforce tool runs. The success message appears only when
        /// the tool exits within the wait with code 0; every other outcome shows the failure
        /// message.
        /// </summary>
        private void BtnEnforce_OnClick(object sender, RoutedEventArgs e)
        {
            using var process = Process.Start("Gengine_Enforce_GPU.exe");
            // Waits at most 60 seconds; a process still running then counts as a failure.
            if (process.WaitForExit(60000) && process.ExitCode == 0)
            {
                MboxService.MBox(this, "gpu_enforced", "gpu_enforced_t", MessageBoxButton.OK, TaskDialogIcon.Information);
                return;
            }

            MboxService.MBox(this, "gpu_enforce_failed", "gpu_enforce_failed_t", MessageBoxButton.OK, TaskDialogIcon.Information);
        }

        /// <summary>
        /// The engine run with -p is awaited synchronously. LoadBackends then rebuilds the whole
        /// list, so the scores it rereads from the baseline file are shown.
        /// </summary>
        private void BtnBenchmark_OnClick(object sender, RoutedEventArgs e)
        {
            consoleXPU.AppendText("Running benchmark...");
            Process.Start("Gengine.exe", "-p").WaitForExit();
            consoleXPU.Text = "Benchmark complete.";
            LoadBackends();
        }

        public void LoadSettings()
        {
            // Load which backends are active/available
            // Calculate scores
            LoadBackends();
        }

        /// <summary>
        /// When Compute is unavailable, nothing is written, so the stored backend list keeps its
        /// previous value.
        /// </summary>
        public void SaveSettings()
        {
            if (!Compute.Unavailable())
            {
                SaveBackends();
            }
        }

        /// <summary>
        /// Attached only to checkboxes of non-native backends. The checkbox Tag holds the backend
        /// ID, and the wait cursor stays up while the manager deactivates that backend.
        /// </summary>
        private static void C_Unchecked(object sender, RoutedEventArgs e)
        {
            var op = "";

            Mouse.OverrideCursor = Cursors.Wait;

            {
                op = (sender as CheckBox).Tag.ToString();
                Logger.Log("Deactivating backend: " + op);
                Manager.Get().DeactivateGraphicsBackend(op);
            }

            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Mirror of C_Unchecked: the Tag's backend ID is passed to the manager for activation
        /// under the wait cursor.
        /// </summary>
        private static void C_Checked(object sender, RoutedEventArgs e)
        {
            var op = "";

            Mouse.OverrideCursor = Cursors.Wait;
            {
                op = (sender as CheckBox).Tag.ToString();
                Logger.Log("Activating backend: " + op);
                Manager.Get().ActivateGraphicsBackend(op);
            }
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Creates the Compute prefs object on first save. It then replaces Backends with the IDs
        /// of the backends active right now, so an empty active set saves an empty list.
        /// </summary>
        private static void SaveBackends()
        {
            if (EngineOptions.EngineUserPrefs.Compute == null)
            {
                EngineOptions.EngineUserPrefs.Compute = new Compute();
            }

            EngineOptions.EngineUserPrefs.Compute.Backends = Compute.Active().Select((x) => x.ID()).ToList();
        }

        /// <summary>
        /// Changes no setting; it only shows an informational message.
        /// </summary>
        public void ResetDefaults()
        {
            MboxService.MBox(this, "reset_physx", "reset_physx_t", MessageBoxButton.OK, TaskDialogIcon.Information);
        }

        private void LoadBackends()
        {
            // With no compute available, the panel gets a message and a button that launches the
            // enforce tool from the application folder. The benchmark controls are hidden, and the
            // method returns before any device query.
            if (Compute.Unavailable())
            {
                var inner = new StackPanel();
                inner.Margin = new Thickness(3, 3, 3, 3 + 62);
                backends.Children.Add(inner);

                var ngpu = new Button();
                ngpu.Content = "Enforce GPU";
                ngpu.Background = WPF.GetBrush(BrushName.Accent);
                ngpu.Width = 110;
                ngpu.Style = (Style)this.Get("LinkButtonStyle");
                ngpu.Tag = "Enforce";
                ngpu.Margin = new Thickness(42);
                ngpu.HorizontalAlignment = HorizontalAlignment.Left;
                ngpu.Click += (object _, RoutedEventArgs _) =>
                {
                    Process.Start(new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "Gengine_Enforce_GPU.exe"));
                    MboxService.MBox(this, "gpu_conf", "gpu_conf_t", MessageBoxButton.OK, TaskDialogIcon.Warning);
                };

                var label = new TextBlock();
                label.Text = "xpu_unavailable";
                label.Margin = new Thickness(16);
                label.TextWrapping = TextWrapping.Wrap;
                inner.Children.Add(label);
                inner.Children.Add(ngpu);

                WPF.Collapse(btnBenchmark);
                WPF.Collapse(consoleXPU);
                return;
            }
            try
            {
                // Cleared on the UI thread before the background work is scheduled, so only the
                // group panels added later by the dispatcher appear.
                backends.Children.Clear();
                RGStandard.App.Get().StartBackgroundThread(new System.Action(() =>
                {
                    string parsed = null;

                    // Compute.Devices returns the device list and also fills parsed through ref. A
                    // non-empty parsed text is shown in the console.
                    var supportedBackends = Compute.Devices(ref parsed);

                    var activeBackends = Compute.Active().ToDictionary(x => x.ID());

                    // Compute.Base() is the fallback score table. It is used when the baseline
                    // file deserializes to null or when reading or parsing it throws, since such
                    // exceptions are swallowed.
                    var scores = Compute.Base();

                    if (!string.IsNullOrEmpty(parsed))
                    {
                        // The control is assigned on the dispatcher, like the rest of the UI work.
                        this.Dispatcher.BeginInvoke(new System.Action(() => consoleXPU.Text = parsed));
                    }

                    try
                    {
                        scores = JsonConvert.DeserializeObject<Dictionary<string, double>>((AppDomain.CurrentDomain.BaseDirectory + @"comp\baseline.json").ReadFile());
                        if (scores == null)
                        {
                            scores = Compute.Base();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    if (scores == null)
                    {
                        scores = Compute.Base();
                    }

                    // GPU devices come first because OrderByDescending puts true before false.
                    // Distinct keeps one entry per DeviceGroup, so two backends in the same group
                    // give one panel. The query is deferred and is enumerated on the dispatcher.
                    var devices = supportedBackends.OrderByDescending((x) => x.DeviceType() == DeviceType.GPU).Select((x) => x.DeviceGroup()).Distinct();

                    // Runs at Background priority on the dispatcher because the WPF elements must
                    // be created on the UI thread.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(() =>
                    {
                        foreach (var d in devices)
                        {
                            // The device type shown in the group header comes from the first
                            // backend of the group. Each d was taken from supportedBackends, so a
                            // match exists.
                            var first = supportedBackends.FirstOrDefault((x) => x.DeviceGroup() == d);

                            var inner = new StackPanel();
                            inner.Margin = new Thickness(3, 3, 3, 3 + 62);

                            var label = new TextBlock();
                            // "(R)" and "(TM)" are stripped from the bold group name, which is
                            // followed by the key from HumanDevice in parentheses.
                            label.Inlines.Add(new Run(d.Replace("(R)", "").Replace("(TM)", "")) { FontWeight = FontWeights.Bold });
                            label.Inlines.Add(new Run(" (" + HumanDevice(first.DeviceType()) + ")"));
                            label.Margin = new Thickness(16);
                            inner.Children.Add(label);

                            foreach (var backend in supportedBackends.Where((x) => x.DeviceGroup() == d).OrderBy((x) => x.DeviceName()))
                            {
                                string suffix = "";
                                // Scores are looked up by backend ID and formatted with P1, so
                                // 0.853 shows as about 85.3%. An ID without a score gets no
                                // suffix.
                                if (scores.ContainsKey(backend.ID()))
                                {
                                    suffix = " (" + scores[backend.ID()].ToString("P1") + ")";
                                }

                                var f = new CheckBox() { Content = backend.DeviceName() + suffix, Tag = backend.ID(), Foreground = GetBG(backend), IsChecked = activeBackends.ContainsKey(backend.ID()), Margin = new Thickness(16, 42, 16, 42), Name = backend.ID() };

                                // GPU backends are forced checked and disabled, so they cannot be
                                // switched off here. The handlers are attached after this, so
                                // setting IsChecked now triggers no Manager call.
                                if (backend.DeviceType() == DeviceType.GPU)
                                {
                                    f.IsEnabled = false;
                                    f.IsChecked = true;
                                    f.FontWeight = FontWeights.Bold;
                                }

                                inner.Children.Add(f);

                                // Native backends are shown unchecked and disabled, with a button
                                // that opens a web page through explorer, and they get no toggle
                                // handlers. All other backends toggle the manager directly when
                                // clicked.
                                if (backend.IsNative())
                                {
                                    f.IsChecked = false;
                                    f.IsEnabled = false;
                                    var ngpu = new Button();
                                    ngpu.Content = "Enforce GPU";
                                    ngpu.Background = WPF.GetBrush(BrushName.Accent);
                                    ngpu.Width = 110;
                                    ngpu.Style = (Style)this.Get("LinkButtonStyle");
                                    ngpu.Tag = "Enforce";
                                    ngpu.Margin = new Thickness(42);
                                    ngpu.HorizontalAlignment = HorizontalAlignment.Left;
                                    ngpu.Click += B_Click;
                                    inner.Children.Add(ngpu);
                                }
                                else
                                {
                                    f.Checked += C_Checked;
                                    f.Unchecked += C_Unchecked;
                                }
                            }

                            backends.Children.Add(inner);
                        }
                    }));
                }));
            }
            catch (Exception)
            {
                // Only exceptions from clearing the panel or scheduling the thread land here. The
                // background and dispatcher work runs later, outside this try.
                Logger.Log("No backends selectable in setup.");
                MboxService.MBox(this, "xpu_conf", "gpu_conf", MessageBoxButton.OK, TaskDialogIcon.Information);
            }
        }

        /// <summary>
        /// Picks a brush resource key by device type. CPU, Maybe and any unlisted type share
        /// AccentBGCPU, and Other shares the GPU brush.
        /// </summary>
        private Brush GetBG(DeviceInfo backend)
        {
            var b = "AccentBGCPU";

            switch (backend.DeviceType())
            {
                case DeviceType.GPU: b = "AccentBGGPU"; break;
                case DeviceType.FPGA: b = "AccentBGFPGA"; break;
                case DeviceType.Software: b = "AccentBGSoftware"; break;
                case DeviceType.Maybe: b = "AccentBGCPU"; break;
                case DeviceType.Other: b = "AccentBGGPU"; break;
                default: b = "AccentBGCPU"; break;
            }

            return (Brush)this.Get(b);
        }

        /// <summary>
        /// Returns the string key for the device kind shown in group headers. Any type not listed
        /// falls back to device_genericgpu.
        /// </summary>
        private static String HumanDevice(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.CPU: return "device_cpu";
                case DeviceType.GPU: return "device_gpu";
                case DeviceType.FPGA: return "device_gpu";
                case DeviceType.Software: return "device_soft";
                case DeviceType.Maybe: return "device_dgpu";
                case DeviceType.Other: return "device_mgpu";
            }

            return "device_genericgpu";
        }
    }
}
