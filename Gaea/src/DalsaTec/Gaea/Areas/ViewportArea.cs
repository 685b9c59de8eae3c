/*
 * Hosts the native 3D viewport inside a WPF area and keeps its chrome in step with it: a compass
 * turned by a 100 ms timer, a progress bar, and an on-screen property panel (ebase) for the
 * selected node. The constructor starts the timers. Loaded then subscribes to node changes and
 * lays out the OSD. Launch creates the ViewportControl, and its ViewportLoaded event applies the
 * user's camera, quality and background options and picks a renderer. Edits made in the OSD
 * restart a 300 ms one-shot timer, so a burst of edits triggers a single rebuild of the selected
 * node.
 */
using DalsaTec.Gaea.Commands;
using DalsaTec.Gaea.Components.Others;
using static DalsaTec.Gaea.Components.Others.Interferers;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Render;
using DalsaTec.Gaea.Toolbars;
using Serilog;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Primitives;
using Thumb = System.Windows.Controls.Primitives.Thumb;
using Grid = System.Windows.Controls.Grid;

namespace DalsaTec.Gaea.Areas
{
    /// <summary>
    /// Interaction logic for ViewportArea.xaml
    /// </summary>
    public partial class ViewportArea : Area, IAnnotationScene
    {
        public ViewportControl Viewport;

        /// <summary>The scene the annotation markers are drawn in, once the viewport has built it.</summary>
        public RenderEngine.Core.SceneModel? Scene => Viewport is { IsReady: true } ? Viewport.Scene : null;
        public bool Recording { get; set; } = false;
        // ===== Mode + Grid state =====
        public bool OSD { get; set; } = false;
        // ===== Responsive column bounds for OSD grid =====
        private const double ColumnThreshold = 128; // width per thumbnail column (px)
        private const int MinColumns = 1;
        private const int MaxColumns = 6;

        /// <summary>
        /// Fires every 100 ms from the moment the area is constructed, before any viewport exists;
        /// the callback does nothing until Viewport is set.
        /// </summary>
        internal System.Threading.Timer CompassTimer;
        internal bool EnableCompass = true;

        /// <summary>
        /// Created dormant (Infinite due time) and armed only by Ebase_Updated.
        /// </summary>
        private System.Threading.Timer debounceTimer;
        private const int debounceInterval = 300; // ms delay before rebuild

        public ViewportArea()
        {
            InitializeComponent();
            Loaded += ViewportArea_Loaded;
            O.InterfaceScaleChanged += O_InterfaceScaleChanged;
            // Due time zero with a 100 ms period, so the first compass tick comes at once on a
            // thread-pool thread.
            CompassTimer = new System.Threading.Timer(CompassCallback, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));
            KeyUp += ViewportArea_KeyUp;
            debounceTimer = new System.Threading.Timer(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);
        }

        private void DebouncedEvent(object state)
        {
            // Runs on a thread-pool thread when the debounce timer finally elapses, 300 ms after
            // the last OSD edit, and rebuilds whatever node is selected at that moment.
            B.SafelyBuildNode(O.SelectedNode, true, false);
        }

        [DebuggerNonUserCode]
        [DebuggerStepThrough]
        private void CompassCallback(object state)
        {
            if (!EnableCompass) return;
            if (Viewport == null) return;
            // The timer callback is off the UI thread, so the RotateTransform is set through the
            // dispatcher.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                // The factor is -180/π, turning the camera yaw from radians into degrees with the
                // sign flipped, and adding 360 before the modulo keeps the angle in 0 to 360 for
                // yaws within one turn. For example, 0.5 rad gives -28.65 + 360 = 331.35.
                RotateTransform.Angle = (Viewport.GetCameraYaw() * -57.29577951308232f + 360f) % 360f;
            });
        }

        private void ViewportArea_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Space runs the reset-position command, whatever control inside the area
            // has focus.
            if (e.Key == Key.Space) QActions.Execute("viewport.reset-position");
        }

        /// <summary>
        /// The heightfield the 3D viewport shows (null before any terrain is set); a copy unless
        /// <paramref name="copy"/> is false.
        /// </summary>
        internal Map GetActual(bool copy = true)
        {
            var map = Viewport?.Scene?.Terrain?.Heightmap;
            return copy ? map?.Copy() : map;
        }

        private ProgressReport viewportProgress;

        /// <summary>A measured progress (0 to 100) on the bar at the viewport's top edge.</summary>
        internal ProgressReport ViewportProgress => viewportProgress ??= new ProgressReport(this);

        internal sealed class ProgressReport(ViewportArea area)
        {
            /// <summary>Shows the bar at this percentage; at 100 it is hidden and back to its running state.</summary>
            internal float Progress
            {
                // Setters can be called from any thread; each change is queued to the UI thread at
                // Render priority.
                set => area.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
                {
                    // Reaching 100 also flips the bar to indeterminate, so the next ShowProgress
                    // shows a running bar rather than a full one.
                    area.p.IsIndeterminate = value >= 100f;
                    area.p.Value = value;
                    area.p.Visibility = value >= 100f ? Visibility.Collapsed : Visibility.Visible;
                });
            }

            /// <summary>The text of the step in progress, shown as the bar's tooltip.</summary>
            internal string ProgressCompleteText
            {
                set => area.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () => area.p.ToolTip = value);
            }
        }

        public void ShowProgress()
        {
            // Marshalled through the dispatcher so build code off the UI thread can toggle the
            // bar.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                WPF.Visible(p);
            });
        }

        public void HideProgress()
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
            {
                WPF.Collapse(p);
            });
        }

        private void O_InterfaceScaleChanged(double scale)
        {
            ApplyScalingToViewport(scale);
        }

        private void ApplyScalingToViewport(double scale)
        {
            var b = host;
            if (b == null) return;
            // Lays the host out at the inverse of the interface scale; at a scale of 1.25 the host
            // is shrunk to 0.8.
            b.LayoutTransform = new ScaleTransform(1.0 / scale, 1.0 / scale);
        }

        private void ClippedGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero or negative size would make an empty clip, so such layout passes are skipped.
            if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
            // Clips the viewport grid to its own size with 4 px rounded corners.
            ViewportGrid.Clip = new RectangleGeometry(new Rect(0, 0, (double)e.NewSize.Width, (double)e.NewSize.Height), 4, 4);
        }

        private void ViewportArea_Loaded(object sender, RoutedEventArgs e)
        {
            OSD = User.Options.Interface.ShowOSD;
            // Loaded can fire more than once, so the handler is removed before it is added to keep
            // exactly one subscription.
            O.AfterNodeChanged -= G_AfterNodeChanged;
            O.AfterNodeChanged += G_AfterNodeChanged;
            // OSD is read from the options first, because the layout it triggers regenerates OSD
            // controls.
            ApplyOSDLayout(User.Options.Viewport.Toolbar);
        }

        internal void G_AfterNodeChanged(Node? sender)
        {
            // With the OSD off or no node selected, the panel is emptied, hidden and unhooked from
            // edits.
            if (!OSD || sender == null)
            {
                ebase.Clear();
                ebase.Node = null;
                WPF.Collapse(ebaseHolder);
                ebase.Updated -= Ebase_Updated;
                return;
            }
            ebase.Node = sender;
            // Fades in only when coming from hidden, so switching between nodes does not replay
            // the animation.
            if (ebaseHolder.Visibility == Visibility.Collapsed) WPF.FadeInAndShow(ebaseHolder, 0.15, 0);
            ebase.GenerateControls();
            // Remove-then-add keeps a single Updated handler across repeated node changes.
            ebase.Updated -= Ebase_Updated;
            ebase.Updated += Ebase_Updated;
        }

        private void Ebase_Updated(object? sender, IPropable node, System.Reflection.PropertyInfo pi)
        {
            if (node == null) return;
            O.PropertyArea.editor.RefreshProperty(pi.Name);
            // Restarts the one-shot timer on each edit, so a rebuild waits until edits pause for
            // 300 ms.
            debounceTimer.Change(debounceInterval, Timeout.Infinite);
        }

        internal void Launch()
        {
            Viewport = new ViewportControl()
            {
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
            };
            Viewport.ViewportLoaded -= Viewport_ViewportLoaded;
            Viewport.ViewportLoaded += Viewport_ViewportLoaded;
            // The build events are static, so the remove-then-add pairing keeps repeated Launch
            // calls from stacking handlers.
            BuildOrchestrator.NodeStarted -= Build_BuildStarted;
            BuildOrchestrator.NodeStarted += Build_BuildStarted;
            BuildOrchestrator.NodeFinished -= Build_BuildFinished;
            BuildOrchestrator.NodeFinished += Build_BuildFinished;
            host.Child = Viewport;
            ApplyScalingToViewport(O.UIScale);
            // Nearest-neighbour scaling keeps the viewport image from being smoothed when the host
            // is scaled.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(host, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
            // Marks application start-up as done once the viewport is in place.
            O.IsStarting = false;
        }

        private void Build_BuildFinished(Node node, BuildResult result, BuildContext buildContext)
        {
            // Frame-rate throttling is switched on when a node build starts and off again when a
            // node build finishes.
            Viewport?.DisableFpsThrottling();
        }

        private void Build_BuildStarted(Node node)
        {
            Viewport?.EnableFpsThrottling();
        }

        private void Viewport_ViewportLoaded(object sender)
        {
            O.Viewport.CameraSetFOV(User.Options.Viewport.CameraFOV);
            O.Viewport.CameraSetSpeed(User.Options.Navigation.MoveSensitivity);
            // Quality 0 turns FXAA off; any higher value n selects FXAA level n - 1, so quality 2
            // maps to (FxaaQuality)1.
            O.Viewport.EnableFxaa = User.Options.Viewport.Quality > 0;
            O.Viewport.FxaaQuality = (FxaaQuality)(User.Options.Viewport.Quality - 1);
            Viewport.SetGrid(User.Options.Viewport.ShowGrid, User.Options.Viewport.ShowGround);
            O.ViewportArea.Compass.Visibility = WPF.ToVisibility(User.Options.Viewport.ShowCompass);
            var c = User.Options.Viewport.Background;
            if (O.Viewport != null) O.Viewport.bgColor = new Float3(c.R, c.G, c.B);
            // Starts in the realistic renderer regardless of the render mode stored in the
            // session.
            B.InitializeRenderer(new RealisticRenderer());
            User.SetInput();
            // The annotations show as markers on the terrain of this scene.
            O.annotationHost.Attach3D(this);
            // Queued so the overlay scan runs after the viewport setup, logging and alerting once
            // for each overlay found.
            Dispatcher.BeginInvoke(() =>
            {
                var detected = DetectGraphicsInjectors();
                if (detected.Count > 0)
                {
                    foreach (var det in detected)
                    {
                        Log.Warning($"Interdicted: {det.Name} : {det.Module} : {det.Path}");
                        O.Shell.ShowAlert($"Overlay Detected: {det.Name}", "This may slow down performance.", AlertType.Warning);
                    }
                }
            });
        }


        internal void ApplyOSDLayout(ToolbarLayoutSettings layout)
        {
            // At bottom right the OSD keeps 78 px clear on the right for a vertical toolbar or at
            // the bottom for a horizontal one; other placements get an even 16 px.
            if (layout.Placement == ToolbarPlacement.BottomRight)
            {
                O.ViewportArea.OSDHolder.Margin = layout.Orientation == System.Windows.Controls.Orientation.Vertical
                    ? new Thickness(16, 16, 78, 16)
                    : new Thickness(16, 16, 16, 78);
            }
            else
            {
                O.ViewportArea.OSDHolder.Margin = new Thickness(16);
            }
            // Forced so the OSD controls are regenerated even when the column count is unchanged.
            ApplyGridColumns(User.Options.Interface.OSDColumns, true);
        }

        internal void SetRenderRaw()
        {
            ProjectSession.CurrentTerrainState.Viewport.Settings.RenderMode = RenderMode.Raw;
            B.InitializeRenderer(new RawRenderer());
            B.Rerender();
        }

        internal void SetRenderClay()
        {
            ProjectSession.CurrentTerrainState.Viewport.Settings.RenderMode = RenderMode.Clay;
            B.InitializeRenderer(new ClayRenderer());
            B.Rerender();
        }

        internal void SetRenderRealistic()
        {
            ProjectSession.CurrentTerrainState.Viewport.Settings.RenderMode = RenderMode.Realistic;
            B.InitializeRenderer(new RealisticRenderer());
            B.Rerender();
        }

        internal void SetRenderMesh()
        {
            ProjectSession.CurrentTerrainState.Viewport.Settings.RenderMode = RenderMode.Realistic;
            B.InitializeRenderer(new RealisticRenderer());
            B.Rerender();
        }

        internal void Show2DView(Node node)
        {
            // Only one 2D viewer per node; a second request for the same node is ignored.
            if (O.MapViewers.Any(x => x.NodeId == node.Id)) return;
            var x = new MapViewer { Title = node.Name ?? "" };
            x.SetNode(node.Id, "Out");
            O.MapViewers.Add(x);
            x.Show();
        }

        private void ThumbOSD_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Subtracts the drag, so dragging left widens the column. For example, width 300 with
            // a change of -100 gives 400, which is 3 columns (400 / 128 = 3.125).
            double raw = ContentColumn.ActualWidth - e.HorizontalChange;
            double clamped = Math.Clamp(raw, ColumnThreshold, 768);
            int columnCount = Math.Clamp((int)(clamped / ColumnThreshold), MinColumns, MaxColumns);
            
            // The width only changes when the column count does, so the column resizes in 128 px
            // steps and small drags do nothing.
            if (columnCount == ebase.GridColumns) return;
            ContentColumn.Width = new GridLength(clamped);
            ebase.GridColumns = columnCount;
            ebase.GenerateControls();
            // Stores the new count in the user options; ApplyOSDLayout reads it from there.
            User.Options.Interface.OSDColumns = columnCount;
        }

        private void ApplyGridColumns(int columns, bool force = false)
        {
            columns = Math.Clamp(columns, MinColumns, MaxColumns);
            // Width is always a whole number of columns; 4 columns give 512 px.
            ContentColumn.Width = new GridLength(columns * ColumnThreshold);

            // Without force, an unchanged column count skips regenerating the OSD controls.
            if (columns == ebase.GridColumns && !force) return;
            ebase?.GridColumns = columns;
            ebase?.GenerateControls();
        }

        internal static IReadOnlyList<string> GetInjectedGraphicsOverlays()
        {
            // Keys are module file names compared case-insensitively; values are the display names
            // returned.
            var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["nvspcap64.dll"] = "NVIDIA Overlay / ShadowPlay",
                ["RTSSHooks64.dll"] = "RivaTuner Statistics Server",
                ["GameOverlayRenderer64.dll"] = "Steam Overlay",
                ["DiscordHook64.dll"] = "Discord Overlay",
            };

            var found = new List<string>();
            try
            {
                foreach (ProcessModule mod in Process.GetCurrentProcess().Modules)
                {
                    if (known.TryGetValue(mod.ModuleName, out var name))
                        found.Add(name);
                }
            }
            catch { /* ignore IO/permission issues */ }
            return found;
        }

    }
}
