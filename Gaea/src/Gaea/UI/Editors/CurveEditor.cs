/*
 * Builds a panel that edits a layer's "Curve" parameter. Generate copies the PCurve's points into
 * an observable collection, hands that same collection to a CurveSlider, and adds Flip, Random,
 * Even and Reset buttons that rewrite it in place. Slider changes restart a one-shot 500 ms timer,
 * and its Elapsed callback is queued on the UI dispatcher, where OnUpdate copies the collection
 * into the parameter and raises Update. Parameters and LayerIndex must be set before Generate,
 * because both are read while it builds. The other Bind helpers build range, slider, toggle, combo
 * and layer-picker controls that send their changes through the same timer or straight to
 * OnUpdate.
 */
using BlendModeEffects;
using Gaea.Core;
using Gaea.Core.Types;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Helpers;
using Gaea.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static Gaea.UI.Editors.MaskEditor;

namespace Gaea.UI.Editors
{
    /// <summary>
    /// Points stays null until Generate runs, so OnUpdate and the button handlers need Generate to
    /// have been called first.
    /// </summary>
    internal class CurveEditor : StackPanel, IEditor, IDisposable
    {
        private string _undoReason;

        public string UndoReason
        {
            get { return _undoReason; }
            set { _undoReason = value; }
        }

        private bool _init;
        private bool isUnloading;
        /// <summary>
        /// Turns the parameters' IsVisible flags into Visible or Collapsed for the controls built
        /// by the Bind helpers.
        /// </summary>
        internal BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();
        /// <summary>
        /// Fades from 0 to 1 over the 200 ms literal plus animationDuration. Static fields are
        /// initialised before any instance exists, so the fade lasts 400 ms in total.
        /// </summary>
        private System.Windows.Media.Animation.DoubleAnimation opacity = new System.Windows.Media.Animation.DoubleAnimation(0d, 1d, new Duration(new TimeSpan(0, 0, 0, 0, 200)).Add(animationDuration));
        private static Duration animationDuration = new Duration(new TimeSpan(0, 0, 0, 0, 200));

        private bool _showAdvanced;
        public bool ShowAdvanced
        {
            get { return _showAdvanced; }
            set
            {
                _showAdvanced = value;
            }
        }
        private bool _dontAnimate;
        public bool DontAnimate
        {
            get { return _dontAnimate; }
            set { _dontAnimate = value; }
        }

        /// <summary>
        /// Passed to each SliderX as ShowPreview when BindSlider builds it, and on by default.
        /// </summary>
        private bool _sliderpreviews = true;
        public bool SliderPreviews
        {
            get { return _sliderpreviews; }
            set { _sliderpreviews = value; }
        }

        private bool _expander;
        public bool SkipExpander
        {
            get { return _expander; }
            set { _expander = value; }
        }

        /// <summary>
        /// The working copy of the curve. The CurveSlider holds the same reference and the buttons
        /// edit it in place; it reaches the parameter only when OnUpdate copies it back.
        /// </summary>
        private ObservableCollection<CurvePoint> Points;

        private ParamList _params;
        public ParamList Parameters { get => _params; set { _params = value; } }

        private int _layerIndex;
        public int LayerIndex { get => _layerIndex; set { _layerIndex = value; } }

        /// <summary>
        /// One-shot debounce: with AutoReset false, each Start gives a single Elapsed 500 ms later.
        /// </summary>
        System.Timers.Timer updateTimer = new System.Timers.Timer(500) { AutoReset = false };

        public void Closing()
        {
        }

        /// <summary>
        /// Incoming messages are ignored, and _onmsg is never raised anywhere in this class.
        /// </summary>
        public void Ingest(string msg)
        {
        }

        private bool _explicit = false;
        public bool IsExplicit { get => _explicit; set => _explicit = value; }

        private EditorUpdated _onupdate;
        public event EditorUpdated Update { add => _onupdate += value; remove => _onupdate -= value; }
        private RequestSendMessage _onmsg;
        public event RequestSendMessage RequestSendMessage { add => _onmsg += value; remove => _onmsg -= value; }

        public void Generate()
        {
            // With DontAnimate set, no fade is started and the panel keeps whatever opacity it
            // already has.
            if (!DontAnimate)
            {
                this.BeginAnimation(UIElement.OpacityProperty, this.opacity);
            }
            // Generate can run more than once, so the old content is dropped before the expander
            // is rebuilt.
            Children.Clear();
            VerticalAlignment = VerticalAlignment.Top;

            // The header reads ActiveLayers[LayerIndex], so LayerIndex must be a valid index into
            // the active layers.
            Expander expander = new Expander
            {
                Header = StateService.Instance.ActiveLayers[LayerIndex].Name,
                IsExpanded = true,
                Tag = "noline"
            };

            // Row 0 holds the curve and starts at 72 px. The splitter in row 1 lets the user drag
            // that row between 72 and 656 px inside the fixed 720 px grid.
            Grid grid = new Grid
            {
                Height = 720,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(72, GridUnitType.Pixel), MinHeight = 72, MaxHeight = 656},
                    new RowDefinition { Height = new GridLength(64, GridUnitType.Pixel)},
                }
            };

            expander.Content = grid;
            Children.Add(expander);

            // A new collection is made on every build and filled from the parameter's current
            // points, so a rebuild starts from what the parameter holds now.
            Points = new ObservableCollection<CurvePoint>();
            foreach (CurvePoint cp in (Parameters["Curve"] as PCurve).Points)
            {
                Points.Add(cp);
            }

            // Built after Points is filled, because BindCurve hands this collection reference to
            // the slider.
            var slider = BindCurve(Parameters["Curve"] as PCurve);
            grid.Children.Add(slider);
            Grid.SetRow(slider, 0);
            Grid.SetRowSpan(slider, 1);

            StackPanel toolPanel = new StackPanel
            {
                Margin = new System.Windows.Thickness(0, 16, 0, 16),
                VerticalAlignment = VerticalAlignment.Top,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            Button flip = new Button
            {
                Content = "Flip",
                FontSize = 10,
                MinWidth = 48,
                Padding = new Thickness(2, 4, 2, 4),
                Margin = new Thickness(-1, 0, 0, 0),
                Style = (Style)FindResource("ButtonDarkLeft")
            };

            Button random = new Button
            {
                Content = "Random",
                FontSize = 10,
                MinWidth = 48,
                Padding = new Thickness(2, 4, 2, 4),
                Margin = new Thickness(-1, 0, 0, 0),
                Style = (Style)FindResource("ButtonDarkMiddle"),
                ToolTip = "Randomize all the Y values. Hold SHIFT to randomize X values."
            };
            
            Button even = new Button
            {
                Content = "Even",
                FontSize = 10,
                MinWidth = 48,
                Padding = new Thickness(2, 4, 2, 4),
                Margin = new Thickness(-1, 0, 0, 0),
                Style = (Style)FindResource("ButtonDarkMiddle")
            };

            Button reset = new Button
            {
                Content = "Reset",
                FontSize = 10,
                MinWidth = 48,
                Padding = new Thickness(2, 4, 2, 4),
                Margin = new Thickness(-1, 0, 0, 0),
                Style = (Style)FindResource("ButtonDarkRight")
            };
            reset.Click += BtnReset_Click;
            flip.Click += BtnReverse_Click;
            random.Click += BtnRandomize_Click;
            even.Click += BtnEven_Click;
            toolPanel.Children.Add(flip);
            toolPanel.Children.Add(random);
            toolPanel.Children.Add(even);
            toolPanel.Children.Add(reset);


            // A transparent 6 px strip at the top of row 1 acts as the drag handle for the
            // boundary between the two rows.
            GridSplitter gs = new GridSplitter
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Rows,
                VerticalAlignment = VerticalAlignment.Top,
                Background = Brushes.Transparent,
                Margin = new Thickness(0, 4, 0, 0),
                Height = 6
            };

            grid.Children.Add(toolPanel);
            grid.Children.Add(gs);
            Grid.SetRow(toolPanel, 1);
            Grid.SetRowSpan(toolPanel, 1);
            Grid.SetRow(gs, 1);
            Grid.SetRowSpan(gs, 1);

            // The timer outlives each rebuild, so its handler is attached only once. Attaching it
            // on every Generate would run OnUpdate several times for each elapse.
            if (!_init)
            {
                updateTimer.Elapsed += UpdateTimer_Elapsed;
                _init = true;
            }

        }

        private void BtnEven_Click(object sender, RoutedEventArgs e)
        {
            // Spaces X evenly from 0 to 1 in list order and leaves Y untouched. With 4 points the
            // increment is 1/3, which gives 0, 0.333 and 0.667 before the last point is set.
            var increment = 1f / (Points.Count - 1);
            for (int i = 0; i < Points.Count; i++)
            {
                Points[i].X = increment * i;
            }
            // Pins the last point to exactly 1 so float rounding cannot leave it short. With a
            // single point the increment is infinite and 0 times infinity is NaN, so this line
            // leaves that point at X = 1.
            Points.Last().X = 1f;

        }

        public void Dispose()
        {
            // Set first so that callbacks still queued by the timer or by bindings return early in
            // OnUpdate instead of writing to the parameter during teardown.
            isUnloading = true;
            UnbindAll();
            Children.Clear();
        }


        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Replaces every point with the straight identity line from (0,0) to (1,1).
            Points.Clear();
            Points.Add(new CurvePoint(0, 0));
            Points.Add(new CurvePoint(1, 1));
        }

        private void BtnReverse_Click(object sender, RoutedEventArgs e)
        {
            // Reverses the order of the X and Y values across the points, so point i takes the
            // values of point n-1-i. For example, (0,0),(0.5,0.2),(1,1) becomes
            // (1,1),(0.5,0.2),(0,0).
            float[] x = new float[Points.Count];
            float[] y = new float[Points.Count];
            for (int i = 0; i < Points.Count; i++)
            {
                x[i] = Points[i].X;
                y[i] = Points[i].Y;
            }

            x = x.Reverse().ToArray();
            y = y.Reverse().ToArray();

            for (int i = 0; i < Points.Count; i++)
            {
                Points[i].X = x[i];
                Points[i].Y = y[i];
            }
        }
        private void BtnRandomize_Click(object sender, RoutedEventArgs e)
        {
            // Seeded from the tick count, so two clicks within the same tick produce the same
            // values.
            Random r = new Random(Environment.TickCount);
            // Either Shift key switches the target to X. Every point then gets a new value in [0,
            // 1) for that one axis only.
            bool x = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            foreach (CurvePoint p in Points)
            {
                if (x)
                    p.X = (float)r.NextDouble();
                else
                    p.Y = (float)r.NextDouble();
            }
        }


        private UIElement BindCurve(PCurve param)
        {
            CurveSlider curve = new CurveSlider();
            curve.Param = param;
            // The same collection instance is passed, not a copy, so the slider and the buttons
            // work on the same points.
            curve.Points = this.Points;
            curve.MinHeight = 64;
            curve.ValueChanged += CurveSlider_ValueChanged;
            return curve;
        }

        private void CurveSlider_ValueChanged(object sender, string reason)
        {
            // Stop then Start restarts the countdown. A drag that fires many changes therefore
            // gives one update, 500 ms after the last change.
            updateTimer.Stop();
            updateTimer.Start();
        }

        private UIElement BindRange(PRange param)
        {
            // Two-way bindings keep ValueA and ValueB in step with the PRange. Each change goes
            // through D_ValueChanged straight to OnUpdate, without the timer.
            var slider = new RangeSlider();
            slider.Title = param.Name;
            slider.Maximum = param.Maximum;
            slider.ShowInputFields = false;
            slider.DefaultToVisible = param.DefaultToVisible;
            slider.DataContext = param;

            slider.SetBinding(RangeSlider.ValueAProperty, new Binding("ValueA") { Mode = BindingMode.TwoWay });
            slider.SetBinding(RangeSlider.ValueBProperty, new Binding("ValueB") { Mode = BindingMode.TwoWay });
            slider.SetBinding(RangeSlider.VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            slider.SetBinding(RangeSlider.IsEnabledProperty, new Binding("IsEnabled"));

            slider.ValueChanged += D_ValueChanged;
            return slider;
        }

        private void D_ValueChanged(object sender)
        {
            // Skips changes raised while Dispose is tearing down bindings.
            if (!isUnloading)
            OnUpdate(false);
        }

        private SliderX BindSlider(Parameter param)
        {
            SliderX tile = new SliderX();
            tile.Title = param.Name.ToUpper();
            tile.DataContext = param;
            tile.Description = param.Description;
            tile.ShowPreview = SliderPreviews;
            // A hidden parameter is shrunk to zero height, opacity and bottom margin rather than
            // hidden through the visibility converter.
            tile.Height = param.IsVisible ? 26 : 0;
            tile.Opacity = param.IsVisible ? 1 : 0;
            tile.Margin = new Thickness(0, 0, 0, param.IsVisible ? 8 : 0);
            if (param.ForeColor != null)
            {
                tile.Foreground = param.ForeColor;
            }

            tile.SetBinding(SliderX.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay, NotifyOnSourceUpdated = true, NotifyOnTargetUpdated = true });

            // Any type other than Double is read as a PInt for its range and its Integer flag.
            if (param.Type == ParamaterType.Double)
            {
                PDouble p = param as PDouble;
                tile.Minimum = p.Minimum;
                tile.Maximum = p.Maximum;
                tile.Integer = p.Integer;
            }
            else
            {
                PInt p = param as PInt;
                tile.Minimum = p.Minimum;
                tile.Maximum = p.Maximum;
                tile.Integer = p.Integer;
            }
            tile.SetInstantUpdate(false);

            tile.IsEnabled = param.IsVisible;
            // The enabled state follows IsVisible, both at creation and afterwards through the
            // binding.
            tile.SetBinding(SliderX.IsEnabledProperty, new Binding("IsVisible"));

            // Slider movement goes through the debounce timer rather than updating directly.
            tile.MainSlider.ValueChanged += MainSlider_ValueChanged;

            return tile;
        }

        private void Slider_OnParameterExposed(Parameter p, bool active)
        {
            // Exposing tags the parameter with the active layer's UUID; unexposing passes
            // Guid.Empty.
            p.ExposeAs(active ? StateService.Instance.ActiveLayers[LayerIndex].UUID : Guid.Empty);
        }

        private void UnbindAll()
        {
            // Only direct children are visited; controls nested inside the expander are not
            // walked.
            foreach (DependencyObject o in Children)
            {
                Unbind(o);
            }

            BindingOperations.ClearAllBindings(this);
        }

        private void Unbind(DependencyObject o)
        {
            // Both checks compare exact runtime types, so a subclass of FrameworkElement or
            // SliderX takes neither branch and only has its own bindings cleared.
            if (o.GetType() == typeof(FrameworkElement))
            {
                (o as FrameworkElement).DataContext = null;
            }
            if (o.GetType() == typeof(SliderX))
            {
                SliderX s = o as SliderX;
                BindingOperations.ClearAllBindings(s.MainSlider);
                BindingOperations.ClearAllBindings(s.MainInput);
                // Detaching the handler stops a removed slider from restarting the timer.
                s.MainSlider.ValueChanged -= MainSlider_ValueChanged;
            }
            BindingOperations.ClearAllBindings(o);
        }

        private void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateTimer.Stop();
            updateTimer.Start();
        }

        // This is held to slow down curve drag updates.
        private void UpdateTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so OnUpdate is queued on
            // this control's dispatcher, where the WPF controls and the collection can be touched.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                OnUpdate(false);
            }));
        }

        private CheckBox BindToggle(PBoolean param)
        {
            CheckBox cb = new CheckBox
            {
                DataContext = param,
                Style = (Style)FindResource("OptionCheckBox"),
                Content = param.Name,
                Margin = new System.Windows.Thickness(2, 0, 0, 8),
                IsChecked = param.Value
            };
            cb.SetBinding(CheckBox.IsCheckedProperty, new Binding("Value") { Mode = BindingMode.TwoWay });

            cb.SetBinding(CheckBox.VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            cb.SetBinding(CheckBox.IsEnabledProperty, new Binding("IsEnabled"));
            // Both checking and unchecking send an immediate full update, with softupdate set to
            // false.
            cb.Checked += (_, __) => OnUpdate(false);
            cb.Unchecked += (_, __) => OnUpdate(false);
                return cb;
        }

        private FrameworkElement BindCombo(PChoice pChoice)
        {
            var cb = new ComboBox
            {
                DataContext = pChoice,
                ItemsSource = pChoice.Choices,
                SelectedIndex = pChoice.Value,
                Style = (Style)FindResource("LiteComboBox")
            };
            // The title is set through KitchenTimer's Title property rather than through a label.
            cb.SetValue(KitchenTimer.TitleProperty, pChoice.Name);

            cb.SetBinding(ComboBox.SelectedIndexProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            cb.SetBinding(ComboBox.VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            cb.SetBinding(ComboBox.IsEnabledProperty, new Binding("IsEnabled"));
                cb.SelectionChanged += Cb_SelectionChanged;
            return cb;
        }


        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnUpdate();
        }

        private UIElement BindGuid(PGuid pGuid, int index)
        {
            var cb = new ComboBox
            {
                DataContext = pGuid,
                Style = (Style)FindResource("LiteComboBox"),
            };
            // Lists layers 0 to index-2, so with index 3 only the first two layers are offered.
            // The item whose UUID matches the stored GUID starts selected.
            for (int m = 0; m < index - 1; m++)
            {
                cb.Items.Add(new ComboBoxItem { Content = StateService.Instance.ActiveLayers[m].Name, Tag = StateService.Instance.ActiveLayers[m].UUID, IsSelected = StateService.Instance.ActiveLayers[m].UUID == pGuid.Value });
            }
            cb.SetValue(KitchenTimer.TitleProperty, pGuid.Name);

            cb.SetBinding(ComboBox.VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            cb.SetBinding(ComboBox.IsEnabledProperty, new Binding("IsEnabled"));
                cb.SelectionChanged += Cb_SelectionChanged1;
            return cb;
        }

        /// <summary>
        /// Item positions match ActiveLayers indices, because BindGuid adds layers from 0 upward,
        /// so SelectedIndex picks the layer whose UUID is stored.
        /// </summary>
        private void Cb_SelectionChanged1(object sender, SelectionChangedEventArgs e)
        {
            ((sender as ComboBox).DataContext as PGuid)
                .Value = StateService.Instance.ActiveLayers[(sender as ComboBox).SelectedIndex].UUID;
            OnUpdate();
        }

        protected virtual void OnUpdate(bool softupdate = false)
        {
            // Returns early once Dispose has begun. Otherwise the parameter gets a new List built
            // from Points, so a later Add or Clear on the collection, as Reset does, does not
            // reach it until the next OnUpdate.
            if (isUnloading) return;
            (Parameters["Curve"] as PCurve).Points = new List<CurvePoint>(Points);

            // Listeners receive the softupdate flag, and every caller in this class passes false.
            _onupdate?.Invoke(softupdate);
        }
    }
}
