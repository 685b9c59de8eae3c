/*
 * Partial-class helpers for the main window that refresh the node graph, capture the viewport and
 * pick compute-related UI state. RefreshAllNodes clears cluster caches, then builds each node with
 * no connected outputs one at a time on a worker thread under a progress dialog. InitOpenCL reads
 * a benchmark score file and the active compute devices to decide whether the CPU button is
 * visible, falling back to a discrete-GPU check when the file can't be used, and warns about an
 * AOT fallback. The two screenshot methods share CaptureScreenshotAsync, sending the image to the
 * clipboard or to a thumbnail beside the project.
 */
#region

using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using AvalonDock.Themes;
using Hardware.Info;
using Markdig;
using MdXaml;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Helpers;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Modifiers;
using DalsaTec.Gaea.Options;
using Serilog;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

#endregion

namespace DalsaTec.Gaea
{
    public partial class Shell : Window
    {
        private async void RefreshAllNodes()
        {
            ProjectSession.DisposeCaches(ProjectSession.GetAllClusters());
            // Picks nodes whose outputs are all unconnected, so in a chain A→B→C only C is chosen;
            // a node with no outputs at all also qualifies, since All is true on an empty set.
            Node[] readyNodes = O.Nodes.Values.Where(x => x.Outs.All(y => !y.IsConnected)).ToArray();
            ProgressDialog progressDialog = new ProgressDialog("Refreshing all nodes. Please wait, this may take a few moments...", "Please wait, this may take some time...", false);
            try
            {
                for (int i = 0; i < readyNodes.Length; i++)
                {
                    Node node = readyNodes[i];
                    // Cancellation is only checked between nodes, not during a build; Restart
                    // resets the flag so the next operation does not start out cancelled.
                    if (Cancellation.IsCancelled)
                    {
                        Cancellation.Restart();
                        throw new OperationCanceledException();
                    }
                    // Task.Run keeps each build off the UI thread, and awaiting inside the loop
                    // makes the builds run one after another.
                    await Task.Run(() => BuildOrchestrator.BuildNode(node, false, null));
                }
            }
            catch (OperationCanceledException)
            {
                // The dialog is only closed on cancellation, while the finally block disposes it
                // on every path.
                progressDialog?.Close();
            }
            catch (Exception exception)
            {
                // Other errors are logged and not rethrown, which matters in an async void method
                // where an escaping exception cannot be awaited by the caller.
                Log.Error(exception, "Refreshing all");
            }
            finally
            {
                progressDialog?.Dispose();
            }
        }

        private async void CopyScreenshotToClipboard()
        {
            Log.Verbose("action-5D27F6");
            PoolArray<byte> buffer;
            Resolution res;
            (buffer, res) = await O.Viewport.CaptureScreenshotAsync();
            System.Windows.Clipboard.SetImage(ImageUtils.ToImage(buffer, res, 3));
            ShowAlert("Screenshot copied to clipboard", "", AlertType.Information, true, null, null, null, true, null);
        }

        private async Task InitOpenCL()
        {
            Log.Verbose("action-A924FB");
            // In CPU render mode the whole device and benchmark check is skipped.
            if (ProjectSession.CurrentViewport.Settings.RenderMode == RenderMode.Cpu)
            {
                return;
            }

            // Without a benchmark file the button is collapsed first; the read below then throws
            // and control takes the fallback branch.
            if (!File.Exists(Paths.Data + "\\Benchmark.json"))
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => WPF.Collapse(btnCPU)));
            }

            var devices = Sycl.GetActiveDevices();
            bool benchmarkUnusable = false;
            try
            {
                string json = await File.ReadAllTextAsync(Paths.Data + "\\Benchmark.json");
                Dictionary<string, double> scores = JsonConvert.DeserializeObject<Dictionary<string, double>>(json) ?? new Dictionary<string, double>();
                // Takes the key with the highest score, e.g. {"A=B": 3.1, "C": 2.0} gives "A=B";
                // an empty dictionary makes Aggregate throw and also leads to the fallback.
                string bestDevice = scores.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
                // The key is split on '=' and the CPU button is shown only when no active device
                // name contains any of the parts, so "A=B" hides it if any device name contains A
                // or B.
                if (devices.All(x => bestDevice.Split('=', StringSplitOptions.None).All(y => !x.DeviceName.Contains(y))))
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => btnCPU.Visibility = Visibility.Visible));
                }
                else
                {
                    await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => WPF.Collapse(btnCPU)));
                }
            }
            catch (Exception)
            {
                benchmarkUnusable = true;
            }
            if (benchmarkUnusable)
            {
                Log.Verbose("action-0965BA");
                // Fallback rule: show the CPU button only when discrete GPUs exist but none of
                // them is among the active devices.
                Sycl.DeviceInfo[] discreteGpus = Sycl.GetAvailableDevices(false)
                                                     .Where(x => x.DeviceType == Sycl.DeviceType.GpuDiscrete)
                                                     .ToArray();
                bool anyActive = discreteGpus.Any(x => devices.Any(d => d.DeviceName == x.DeviceName));
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    btnCPU.Visibility = discreteGpus.Length > 0 && !anyActive ? Visibility.Visible : Visibility.Collapsed;
                }));
            }
            // Checked on every path that reaches here, whether or not the benchmark was usable.
            if (Sycl.IsUsingAotFallback)
            {
                await Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    if (MboxService.MBox(this, "Gaea could not initialize the optimized JIT CPU backend and is using the slower AOT fallback instead. This may reduce CPU computation performance, but does not affect GPU acceleration.\n\nWould you like to generate a diagnostics log to help us investigate the issue?", "CPU Performance Warning", MessageBoxButton.YesNo, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information).Result == QTaskDialogButtonResult.Yes)
                    {
                        Process.Start("Diagnostics.exe", "--crash");
                    }
                }));
            }
        }

        protected async void TryToThumbnail()
        {
            Log.Verbose("action-8935A4");
            try
            {
                // Any storage setting other than Local removes an existing .jpg next to the
                // project.
                if (User.Options.Build.ThumbnailStorage != ThumbnailStorage.Local)
                {
                    File.Delete(Path.ChangeExtension(ProjectSession.ProjectPath, ".jpg"));
                }
                if (User.Options.Build.ThumbnailStorage != ThumbnailStorage.None)
                {
                    string filename = GetScreenshotFilename(ProjectSession.ProjectPath);
                    PoolArray<byte> rgb;
                    Resolution resolution;
                    (rgb, resolution) = await O.Viewport.CaptureScreenshotAsync();
                    // The save runs without being awaited, so its failures are not caught by the
                    // surrounding try block.
                    _ = Task.Run(() => new ThumbnailScope { filename = filename, rgb = rgb, resolution = resolution }.SaveThumbnailAsync());
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
