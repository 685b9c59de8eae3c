/*
 * A WPF window for editing a river node's path as points on a road control, writing the points
 * back to the node and rebuilding it once edits settle. On load, the road control is filled from
 * Node.RiverNodes and its point and history events are hooked. Each final point change restarts a
 * 250 ms debounce timer, and the timer's tick copies the points to the node and builds it. Undo
 * and redo buttons follow the road's history state. The window closes itself when a different node
 * is reported as changed, and it detaches its handlers on close.
 */
using Dark.Net;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using Serilog;
namespace DalsaTec.Gaea.Editors
{
    /// <summary>
    /// Interaction logic for RiverEditor.xaml
    /// </summary>
    public partial class RiverEditor : Window, IComponentConnector
    {
        #region Private members
        /// <summary>
        /// Restarted on each final edit, so a burst of edits produces one rebuild, 250 ms after the
        /// last one.
        /// </summary>
        readonly DispatcherTimer _renderDebounceTimer;
        #endregion

        #region Public members
        /// <summary>
        /// Must be assigned before Loaded fires, because the Loaded handler and the timer tick both
        /// dereference it.
        /// </summary>
        public SRivers Node
        {
            get;
            set;
        }
        #endregion

        #region Constructor
        public RiverEditor()
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);

            InitializeComponent();

            // A scaling failure is only logged, so the window still opens at its unscaled size.
            try
            {
                UIScaler.ScaleX = O.Shell.UIScale;
                UIScaler.ScaleY = O.Shell.UIScale;
                // The size is multiplied in place, so at a scale of 1.5 a width of 800 becomes
                // 1200.
                this.Width *= O.Shell.UIScale;
                this.Height *= O.Shell.UIScale;
            }
            catch (Exception exception)
            {
                Log.Error($"Could not set scale: {exception}");
            }

            _renderDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _renderDebounceTimer.Tick += RenderDebounceTimer_Tick;

            Loaded += RiverEditor_Loaded;
            Closed += RiverEditor_Closed;
            // This subscription is removed in RiverEditor_Closed.
            G.AfterNodeChanged += G_AfterNodeChanged;
        }
        #endregion

        #region Event Handlers
        private void G_AfterNodeChanged(Node sender)
        {
            // Compares by reference, so any change reported for another node instance closes this
            // editor.
            if (!ReferenceEquals(sender, Node))
            {
                Close();
            }
        }
        private void RiverEditor_Loaded(object sender, RoutedEventArgs e)
        {
            surface.Mode = RenderSurfaceMode.LastRender;
            road.SetPoints(Node.RiverNodes, true);
            road.PointsChanged += Road_PointsChanged;
            road.HistoryChanged += Road_HistoryChanged;
            road.SplineOutlineBrush = Brushes.Transparent;
            road.SplineBrush = WPF.GetBrush(BrushName.Blue, BrushSet.Transparent);
            road.SplineThickness = 1;
            // Called directly so the undo and redo buttons show the initial history state before
            // any edit.
            Road_HistoryChanged(this, EventArgs.Empty);
            RenderRoad();
        }
        private void Road_PointsChanged(object sender, RoadPointsChangedEventArgs e)
        {
            // Non-final updates are ignored, so only a completed edit schedules a rebuild.
            if (!e.IsFinal)
            {
                return;
            }

            RenderRoad();
        }
        private void Road_HistoryChanged(object sender, EventArgs e)
        {
            PART_Undo.IsEnabled = road.CanUndo;
            PART_Redo.IsEnabled = road.CanRedo;
        }
        private void RenderRoad()
        {
            // Stopping before starting resets the interval, which pushes the rebuild back on every
            // call.
            _renderDebounceTimer.Stop();
            _renderDebounceTimer.Start();
        }
        private void RenderDebounceTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here makes each debounce fire once instead of repeating every 250 ms.
            _renderDebounceTimer.Stop();
            Node.RiverNodes = road.Points;
            B.SafelyBuildNode(Node, true, false);
        }
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            road.Undo();
        }
        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            road.Redo();
        }
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            road.DeleteSelected();
        }
        private void BtnClear_OnClick(object sender, RoutedEventArgs e)
        {
            road.Clear();
        }
        private void BtnReverse_OnClick(object sender, RoutedEventArgs e)
        {
            road.Reverse();
        }
        /// <summary>
        /// Removes every handler attached in the constructor and the Loaded handler.
        /// </summary>
        private void RiverEditor_Closed(object sender, EventArgs e)
        {
            _renderDebounceTimer.Stop();
            _renderDebounceTimer.Tick -= RenderDebounceTimer_Tick;
            road.PointsChanged -= Road_PointsChanged;
            road.HistoryChanged -= Road_HistoryChanged;
            G.AfterNodeChanged -= G_AfterNodeChanged;
        }
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            var helpWindow = new BrowserWindow("Vector Editor Help", new Uri("Resources\\Documentation\\PathEditor.md", UriKind.Relative), BrowserWindowMode.Sidebar, null, null, BrowserCssMode.Append);
            helpWindow.Show();
        }
        #endregion
    }

    public sealed class RoadPointsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Index defaults to -1 when no single point is given, and IsFinal defaults to true.
        /// </summary>
        public RoadPointsChangedEventArgs(RoadPointsChangeType changeType, int index = -1, bool isFinal = true)
        {
            ChangeType = changeType;
            Index = index;
            IsFinal = isFinal;
        }
        public RoadPointsChangeType ChangeType { get; }
        public int Index { get; }
        public bool IsFinal { get; }
    }
}
