/*
 * Turns mouse drags on a square canvas into paint strokes on the selected Draw node, and saves the
 * brush tool settings between sessions. A stroke starts on left-button down, gains normalized
 * points on each move, and ends in EndStroke. Button up, lost capture, deactivation, closing,
 * undo, clear and a fast-mode switch all lead there. In fast mode the points go to a local preview
 * session whose raster is shown on the paint surface and committed to the node only when the
 * stroke ends. Otherwise the points go straight to the node, and full builds are requested at most
 * once per 16 ms of input time. When the target or draw node finishes a build, the base surface is
 * redrawn on the dispatcher. The _painting and _endingStroke flags block re-entry and keep the
 * brush and tool fixed for the whole stroke.
 */
using Dark.Net;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;
using DalsaTec.Gaea.Nodes.Fx;
using DalsaTec.Gaea.Render;
using System;
using System.ComponentModel;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cursors = System.Windows.Input.Cursors;

namespace DalsaTec.Gaea.Editors
{
    /// <summary>
    /// Painter window for Draw nodes.
    /// </summary>
    public partial class Painter : Window
    {
        #region Members

        /// <summary>
        /// Node being painted; if it is still null when the window loads, the window closes.
        /// </summary>
        private Draw _draw;
        /// <summary>
        /// Node that receives builds and the mask render override; from Loaded on it is the same
        /// object as _draw.
        /// </summary>
        private Node _target;
        /// <summary>
        /// True from button down until EndStroke; while set, RefreshTool, UpdateBrush and
        /// ApplyEffectiveBrush return early so the brush cannot change mid-stroke.
        /// </summary>
        private bool _painting;
        /// <summary>
        /// Which path the current stroke took, copied from _fastMode at button down and reset in
        /// EndStroke's finally block.
        /// </summary>
        private bool _localStroke;
        /// <summary>
        /// Set during Closing so dispatcher callbacks queued by Build_BuildFinished do nothing
        /// afterwards.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Created on the first fast-mode stroke and reused by later ones until ResetPreview
        /// disposes it.
        /// </summary>
        private Draw.PreviewSession _preview;
        /// <summary>
        /// Input timestamp in milliseconds of the last preview redraw, used for the 16 ms throttle.
        /// </summary>
        private int _lastPreviewTimestamp;
        private bool _fastMode;
        private bool _eraseMode;
        private bool _shiftErase;        // temporary erase from the keyboard (Shift)
        /// <summary>
        /// Re-entry guard: releasing mouse capture inside EndStroke raises LostMouseCapture, whose
        /// handler would otherwise end the stroke a second time.
        /// </summary>
        private bool _endingStroke;
        // Timestamp of the last scheduled full build; drag builds are throttled to ~60/sec.
        private int _lastBuildTimestamp;
        /// <summary>
        /// Half the on-screen cursor diameter, used to centre the cursor on the pointer; it stays
        /// 12 until UpdateBrush first measures the canvas.
        /// </summary>
        private double _cursorRadius = 12d;

        #endregion

        #region Constructor

        /// <summary>
        /// The static NodeFinished subscription is removed again in Painter_Closing. Settings load
        /// before _fastMode is read, so the restored checkbox state is used.
        /// </summary>
        public Painter()
        {
            DarkNet.Instance.SetWindowThemeWpf(this, Theme.Dark);
            InitializeComponent();
            Loaded += Painter_Loaded;
            Closing += Painter_Closing;
            Deactivated += Painter_Deactivated;
            Activated += Painter_Activated;
            PreviewKeyDown += Painter_KeyDown;
            PreviewKeyUp += Painter_KeyUp;
            StateChanged += Painter_StateChanged;
            BuildOrchestrator.NodeFinished += Build_BuildFinished;

            LoadSettings();

            // The selected node becomes the target even when it is not a Draw, so the mask
            // checkbox can reflect it; a selected Draw then replaces it.
            _target = ResolveTargetNode();
            _draw = G.Current.SelectedNode as Draw;
            if (_draw != null)
            {
                _target = _draw;
            }
            if (_target != null)
            {
                PART_Mask.IsChecked = _target.RenderIntentOverride == RenderIntent.GridOnly;
            }

            _fastMode = WPF.IsChecked(PART_Fast);
        }

        #endregion

        #region Setup

        private Node ResolveTargetNode()
        {
            return G.Current.SelectedNode;
        }

        /// <summary>
        /// Restore persisted tool settings.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                // A missing key turns fast mode on. A stored value that is not a bool makes the
                // cast throw, and the empty catch then leaves this setting and every later one at
                // its XAML default.
                PART_Fast.IsChecked = !G.Current.ContainsKey("Painter Lite") || ((bool)G.Current["Painter Lite"]);

                if (G.Current.TryGetValue("Painter Hardness", out var hardness))
                {
                    PART_Hardness.Value = Convert.ToDouble(hardness);
                }
                if (G.Current.TryGetValue("Painter Intensity", out var intensity))
                {
                    PART_Height.Value = Convert.ToDouble(intensity);
                }
                // Additive and Erase are only ever set to true here; a stored false or a non-bool
                // value leaves the XAML default in place.
                if (G.Current.TryGetValue("Painter Additive", out var additive) && (additive is bool isAdditive) && isAdditive)
                {
                    PART_Additive.IsChecked = true;
                }
                if (G.Current.TryGetValue("Painter Erase", out var erase) && (erase is bool isErase) && isErase)
                {
                    PART_Erase.IsChecked = true;
                }
                if (G.Current.TryGetValue("Painter Size", out var size))
                {
                    PART_Size.Value = Convert.ToDouble(size);
                }
            }
            catch
            {
            }
        }

        private void Painter_Loaded(object sender, RoutedEventArgs e)
        {
            if (_draw == null)
            {
                _draw = G.Current.SelectedNode as Draw;
            }
            if (_draw == null)
            {
                Close();
                return;
            }

            _target = _draw;

            // Layout sizes are known by Loaded, so the square and the brush cursor can be measured
            // here.
            UpdateSquareSize();
            UpdateBrush(true);
            // The paint surface stays hidden until a fast preview draws on it.
            PART_PaintSurface.Opacity = 0;
            RefreshTool();
            Focus();
        }

        private void Painter_Closing(object sender, CancelEventArgs e)
        {
            // Only the tool settings persist across sessions.
            EndStroke(true);

            G.Current["Painter Additive"] = PART_Additive.IsChecked ?? false;
            G.Current["Painter Erase"] = PART_Erase.IsChecked ?? false;
            G.Current["Painter Hardness"] = PART_Hardness.Value;
            G.Current["Painter Intensity"] = PART_Height.Value;
            G.Current["Painter Size"] = PART_Size.Value;
            G.Current["Painter Lite"] = WPF.IsChecked(PART_Fast);

            // Set before ResetPreview, so build callbacks that are still queued skip their redraw.
            _closed = true;

            ResetPreview();
            _draw?.OnSaving();
            BuildOrchestrator.NodeFinished -= Build_BuildFinished;
            // Undoes renderer changes a stroke may have left in place.
            B.Current.IsSuspended = false;
            B.Current.Quality = RendererQuality.Normal;
            // Restore cursor override behavior
            O.AllowCursorOverride = true;
        }

        private void Painter_StateChanged(object sender, EventArgs e)
        {
            // The window is never allowed to stay maximized; it is put straight back to Normal.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
        }

        #endregion

        #region Event Handlers

        private void CanvasArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSquareSize();
            UpdateBrush(true);
        }

        private void Canvas_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shift may have changed while the pointer was outside, so erase mode is read again
            // here.
            _shiftErase = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            RefreshTool();
            PART_BrushCursor.Visibility = Visibility.Visible;
            UpdateCursor(e.GetPosition(PART_Canvas));

            // If the button was released while outside the canvas, the grab has to end there.
            if (_painting && (Mouse.LeftButton == MouseButtonState.Released))
            {
                EndStroke(true);
            }
        }

        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            // During a stroke the cursor stays visible outside the canvas, because mouse capture
            // keeps move events coming.
            if (!_painting)
            {
                PART_BrushCursor.Visibility = Visibility.Collapsed;
            }
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_draw == null)
            {
                return;
            }

            Focus();
            _shiftErase = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            RefreshTool();
            // Copies the mode for this stroke, so every later step of the stroke follows the same
            // path.
            _localStroke = _fastMode;
            var p = ToNormalizedPoint(e.GetPosition(PART_Canvas));
            if (_localStroke)
            {
                // Created lazily on the first fast stroke and reused afterwards.
                _preview ??= _draw.CreatePreviewSession();
                _preview.Begin(p, GetEffectiveBrush());
            }
            else
            {
                // The brush must be pushed while _painting is still false; ApplyEffectiveBrush
                // returns early once it is set.
                ApplyEffectiveBrush();
                _draw.AddStroke(p);
            }
            _painting = true;
            _endingStroke = false;
            // Seeding both timestamps means a move within 16 ms of the press does not trigger a
            // second build or redraw at once.
            _lastBuildTimestamp = e.Timestamp;
            _lastPreviewTimestamp = e.Timestamp;
            // Capture keeps move and button-up events arriving while the pointer is outside the
            // canvas.
            PART_Canvas.CaptureMouse();

            // Global strokes render at reduced quality while dragging.
            if (!_localStroke)
            {
                B.Current.Quality = RendererQuality.FastAO;
            }
            // Keep the cursor fully under editor control for the whole grab.
            O.AllowCursorOverride = false;
            UpdateCursor(e.GetPosition(PART_Canvas));
            // While painting, the cursor is filled with its stroke colour at half alpha; EndStroke
            // clears the fill.
            PART_BrushCursor.Fill = WPF.ToSolidColorBrush(WPF.ToWPFColor(WPF.ToColor(PART_BrushCursor.Stroke), 0.5f));

            if (_localStroke)
            {
                RequestFastPreview();
            }
            else
            {
                RequestFullBuild();
            }
            e.Handled = true;
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(PART_Canvas);
            UpdateCursor(p);

            // Cursor tracking above runs on every move; points are added only while a stroke is
            // active and the button is still held.
            if (!(_painting && (e.LeftButton == MouseButtonState.Pressed) && (_draw != null)))
            {
                return;
            }

            var normalized = ToNormalizedPoint(p);
            if (_localStroke)
            {
                _preview.AddPoint(normalized);
                // Throttle the local preview redraws during drag.
                if ((e.Timestamp - _lastPreviewTimestamp) >= 16)
                {
                    RequestFastPreview();
                    _lastPreviewTimestamp = e.Timestamp;
                }
            }
            else
            {
                _draw.AddPoint(normalized);
                // Throttle the builds during drag. On very large paths a build can take longer than the
                // input movement, and queueing one per mouse move makes the preview lag badly behind the
                // cursor; the final build is scheduled when the stroke ends.
                if ((e.Timestamp - _lastBuildTimestamp) >= 16)
                {
                    RequestFullBuild();
                    _lastBuildTimestamp = e.Timestamp;
                }
            }
            e.Handled = true;
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            EndStroke(true);
            e.Handled = true;
        }

        private void Canvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_painting && !_endingStroke)
            {
                EndStroke(true);
            }
        }

        private void EndStroke(bool finalBuild)
        {
            // Ignores calls when no stroke is active or when one is already ending inside this
            // method.
            if (!_painting || _endingStroke)
            {
                return;
            }

            _endingStroke = true;
            try
            {
                // Cleared first so the RefreshTool and UpdateBrush calls in the finally block are
                // not blocked.
                _painting = false;
                if (_localStroke)
                {
                    // Draws the last raster before Complete hands the finished stroke to the node.
                    RequestFastPreview();
                    _draw.CommitPreviewStroke(_preview.Complete());
                }
                else
                {
                    _draw?.EndStroke();
                }
                if (PART_Canvas.IsMouseCaptured)
                {
                    // This raises LostMouseCapture synchronously; _endingStroke makes that handler
                    // skip.
                    PART_Canvas.ReleaseMouseCapture();
                }
                PART_BrushCursor.Fill = null;
                PART_BrushCursor.StrokeThickness = 1.5;
                B.Current.Quality = RendererQuality.Normal;
                B.Current.IsSuspended = false;
                O.AllowCursorOverride = true;

                // After a fast stroke with a final build, the preview stays visible until
                // Build_BuildFinished hides it. In every other case it is hidden now.
                if (!_localStroke || !finalBuild)
                {
                    PART_PaintSurface.Opacity = 0;
                }
                if (finalBuild)
                {
                    RequestFullBuild();
                }
            }
            finally
            {
                // Runs even if committing throws, so later strokes can still start and the tool
                // state is brought up to date.
                _endingStroke = false;
                _localStroke = false;
                RefreshTool();
                UpdateBrush(true);
            }
        }

        private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves the value by a fixed 0.05 whatever the delta; for example, a
            // size of 0.50 goes to 0.55, clamped to the slider's range.
            var delta = (e.Delta > 0) ? 0.05 : -0.05;

            // Alt = Intensity, Ctrl = Hardness and Size is default
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                PART_Height.Value = Math.Clamp(Convert.ToDouble(PART_Height.Value) + delta, PART_Height.Minimum, PART_Height.Maximum);
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                PART_Hardness.Value = Math.Clamp(Convert.ToDouble(PART_Hardness.Value) + delta, PART_Hardness.Minimum, PART_Hardness.Maximum);
            }
            else
            {
                PART_Size.Value = Math.Clamp(Convert.ToDouble(PART_Size.Value) + delta, PART_Size.Minimum, PART_Size.Maximum);
            }
            // While painting, UpdateBrush returns early, so the new value shows on the cursor only
            // after the stroke ends.
            UpdateBrush(true);
            UpdateCursor(e.GetPosition(PART_Canvas));
            e.Handled = true;
        }

        private void Painter_KeyDown(object sender, KeyEventArgs e)
        {
            // Uses preview events on the window, so Shift works wherever focus is; RefreshTool
            // does nothing mid-stroke, so erase takes effect from the next stroke.
            if ((e.Key == Key.LeftShift) || (e.Key == Key.RightShift))
            {
                _shiftErase = true;
                RefreshTool();
                e.Handled = true;
            }
        }

        private void Painter_KeyUp(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.LeftShift) || (e.Key == Key.RightShift))
            {
                // Checks both keys so that releasing one Shift while the other is still held keeps
                // erase on.
                _shiftErase = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
                RefreshTool();
                e.Handled = true;
            }
        }

        private void Painter_Activated(object sender, EventArgs e)
        {
            _shiftErase = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            RefreshTool();
        }

        private void Painter_Deactivated(object sender, EventArgs e)
        {
            // Alt-tab or similar: stop any captured stroke while inactive.
            EndStroke(true);
            // Cleared because the Shift release may reach another window.
            _shiftErase = false;
            RefreshTool();
        }

        private void Tool_Changed(object sender, RoutedEventArgs e)
        {
            RefreshTool();
        }

        #endregion

        #region Tools

        private void RefreshTool()
        {
            // Named parts can still be null when a Checked handler fires during
            // InitializeComponent.
            if ((PART_Erase == null) || (PART_Additive == null) || (PART_BrushCursor == null))
            {
                return;
            }
            if (_painting)
            {
                return;
            }

            // Erase applies when the Erase checkbox is checked or Shift is held; the cursor colour
            // shows which mode is active.
            _eraseMode = PART_Erase.IsChecked.GetValueOrDefault() || _shiftErase;
            PART_BrushCursor.Stroke = _eraseMode ? Brushes.BlueViolet : Brushes.Red;
            ApplyEffectiveBrush();
        }

        private void Brush_ValueChanged(object sender)
        {
            UpdateBrush(true);
        }

        /// <summary>
        /// Resize the brush cursor and sync the node's brush parameters with the tool state.
        /// </summary>
        private void UpdateBrush(bool visualUpdate)
        {
            if ((_draw == null) || _painting)
            {
                return;
            }

            // Brush size is fractional of the canvas; the square is sized from the shorter side, and the
            // cursor always covers one exact brush diameter.
            if (visualUpdate)
            {
                var canvasSize = Math.Min(PART_Canvas.ActualWidth, PART_Canvas.ActualHeight);
                if (canvasSize > 0)
                {
                    // Example: on a 500 by 400 canvas with a size of 0.5, the diameter is 400 ×
                    // 0.1 = 40, so the radius is 20; it never drops below 2.
                    var brushDiameter = Math.Max(2d, canvasSize * (Convert.ToDouble(PART_Size.Value) * 0.2));
                    PART_BrushCursor.Width = brushDiameter;
                    PART_BrushCursor.Height = brushDiameter;
                    _cursorRadius = brushDiameter / 2;
                }
            }

            ApplyEffectiveBrush();
        }

        /// <summary>
        /// The node size is the slider value × 0.1, half the 0.2 factor used for the cursor
        /// diameter; a slider value of 0.5 gives 0.05.
        /// </summary>
        private Nodes.Core.Brush_Core.Stroke.StrokeBrush GetEffectiveBrush()
        {
            // Erase always sends an amount of 0 in Erase mode, whatever the intensity. Otherwise
            // the Additive radio picks Additive or Absolute.
            return new Nodes.Core.Brush_Core.Stroke.StrokeBrush
            {
                hardness = (float)Convert.ToDouble(PART_Hardness.Value),
                opacity = _eraseMode ? 0 : (float)Convert.ToDouble(PART_Height.Value),
                size = (float)(Convert.ToDouble(PART_Size.Value) * 0.1),
                mode = _eraseMode ? BrushMode.Erase : (PART_Additive.IsChecked.GetValueOrDefault() ? BrushMode.Additive : BrushMode.Absolute)
            };
        }

        /// <summary>
        /// Pushes the current brush parameters to the draw node. In Fast mode the node is
        /// not touched, since changing its parameters would trigger global builds.
        /// </summary>
        private void ApplyEffectiveBrush()
        {
            // In fast mode the brush reaches the node through the preview session's Begin instead;
            // skipping while painting keeps a stroke's brush unchanged.
            if ((_draw == null) || _fastMode || _painting)
            {
                return;
            }

            _draw.SetBrush(GetEffectiveBrush());
        }

        #endregion

        #region Helpers

        private void UpdateSquareSize()
        {
            if ((PART_Root == null) || (PART_Square == null))
            {
                return;
            }

            // Uses the shorter side of the root; an 800 by 600 root gives a 600 square.
            var size = Math.Max(0, Math.Min(PART_Root.ActualWidth, PART_Root.ActualHeight));
            PART_Square.Width = size;
            PART_Square.Height = size;
        }

        private void UpdateCursor(Point point)
        {
            // Offsets by the radius so the ellipse centre sits on the pointer.
            Canvas.SetLeft(PART_BrushCursor, point.X - _cursorRadius);
            Canvas.SetTop(PART_BrushCursor, point.Y - _cursorRadius);
        }

        private Vector2 ToNormalizedPoint(Point point)
        {
            // A canvas with no size yet maps every point to the origin instead of dividing by
            // zero.
            if ((PART_Canvas.ActualWidth <= 0) || (PART_Canvas.ActualHeight <= 0))
            {
                return Vector2.Zero;
            }
            // Example: (250, 100) on a 500 by 400 canvas becomes (0.5, 0.25); points dragged
            // outside under capture are clamped to the edge.
            var normalizedX = (float)Math.Clamp(point.X / PART_Canvas.ActualWidth, 0d, 1d);
            var normalizedY = (float)Math.Clamp(point.Y / PART_Canvas.ActualHeight, 0d, 1d);
            return new Vector2(normalizedX, normalizedY);
        }

        private void RequestFastPreview()
        {
            // Nothing is drawn until a fast stroke has created the session.
            if (_preview == null)
            {
                return;
            }

            PART_PaintSurface.DrawMap(_preview.Raster);
            PART_PaintSurface.Opacity = 1;
        }

        private void ResetPreview()
        {
            // The next fast stroke then starts a fresh session.
            _preview?.Dispose();
            _preview = null;
            PART_PaintSurface.Opacity = 0;
        }

        private void RequestFullBuild()
        {
            if (_target == null)
            {
                return;
            }

            // The node's own strokes change, so the graph gets a real build.
            G.Current.TrackNodes();
            // Builds the target node even while a stroke is in progress.
            B.SafelyBuildNode(_target);
        }

        /// <summary>
        /// Refresh the base surface when the target or draw node finishes a build. Local strokes in
        /// progress keep their own raster path.
        /// </summary>
        private void Build_BuildFinished(Node node, BuildResult result, BuildContext context)
        {
            // Build events for any other node are ignored.
            if ((node != _target) && (node != _draw))
            {
                return;
            }

            // Queued to the dispatcher, so the checks below run when the callback executes; by
            // then the window may have closed or a fast stroke may have begun.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A fast stroke in progress keeps its own raster on top, so the base surface is
                // not refreshed under it.
                if (_closed || (_draw == null) || (_painting && _localStroke))
                {
                    return;
                }

                PART_BaseSurface.Redraw();
                PART_PaintSurface.Opacity = 0;
            }));
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_draw == null)
            {
                return;
            }

            // Commits any stroke in progress without its own build; the single build after the
            // undo covers both.
            EndStroke(false);
            _draw.Undo();
            ResetPreview();
            RequestFullBuild();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (_draw == null)
            {
                return;
            }

            EndStroke(false);
            _draw.Clear();
            ResetPreview();
            // Also wipes the raster of the last fast stroke, which could still be showing.
            PART_PaintSurface.Clear();
            RequestFullBuild();
        }

        private void FastMode_Changed(object sender, RoutedEventArgs e)
        {
            if (PART_Fast == null)
            {
                return;
            }

            // Ends a stroke in progress first, so it finishes on the path it started with.
            if (_painting)
            {
                EndStroke(true);
            }

            _fastMode = WPF.IsChecked(PART_Fast);
            if (_draw != null)
            {
                // Drops the session from the previous mode and, when leaving fast mode, pushes the
                // brush to the node.
                ResetPreview();
                ApplyEffectiveBrush();
            }
        }



        private void MaskMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_target == null)
            {
                return;
            }

            // The node's render intent switches between grid-only and the combined view, then a
            // build shows the result.
            _target.RenderIntentOverride = WPF.IsChecked(PART_Mask) ? RenderIntent.GridOnly : RenderIntent.CombinedView;
            RequestFullBuild();
        }

        #endregion
    }
}
