/*
 * Builds a property panel of bound WPF controls from a ParamList. Generate clears the panel and
 * adds one control per parameter, and each PTitle starts an Expander section that holds the
 * controls after it. Edits reach the parameters through bindings, and change handlers log the
 * change and raise Update through OnUpdate. Slider changes are debounced: a one-shot 500 ms timer
 * restarts on each change and, when it elapses, marshals to the dispatcher, optionally marks a
 * layer's output invalidated, and raises Update. Dispose sets a flag that silences Update and then
 * clears the bindings and children. Parameters, and Layer when Guid parameters exist, must be set
 * before Generate.
 */
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node.Nodes;
using Gaea.Engine.Core.Parameters;
using Gaea.UI.Controls;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Animation;
using NLog;
using System.IO;

namespace Gaea.UI.Editors
{
    internal class ExposedEditor : StackPanel, INotifyValueChanged, IDisposable
    {
        private string _undoReason;
        /// <summary>
        /// Set only by Dispose. OnUpdate checks it so that no Update is raised while bindings are
        /// being torn down.
        /// </summary>
        private bool isUnloading = false;
        private bool _showAdvanced;

        [NonSerialized]
        private ParamList _parameters;

        #region Properties

        public string UndoReason
        {
            get { return _undoReason; }
            set { _undoReason = value; }
        }

        public bool ShowAdvanced
        {
            get { return _showAdvanced; }
            set { _showAdvanced = value; }
        }

        public ParamList Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
        
        #endregion
        
        #region BackingFields

        private LayerBase _layer;

        #endregion
        
        #region Properties

		public LayerBase Layer
        {
            get { return _layer; }
            set { _layer = value; }
        }

        #endregion

        /// <summary>
        /// Shared by every IsVisible binding. False maps to Collapsed, so a hidden parameter takes
        /// no space.
        /// </summary>
        internal BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();

        /// <summary>
        /// The fade-in animation uses twice this duration, 400 ms in total.
        /// </summary>
        static Duration animationDuration = new Duration(new TimeSpan(0, 0, 0, 0, 200));

        // Create opacity 0% to opacity 100% animation.
        DoubleAnimation opacity = new DoubleAnimation() { From = 0.0, To = 1.0, Duration = animationDuration.Add(animationDuration) };

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a worker thread, which is why the handler goes
        /// through the Dispatcher. With AutoReset false, each Start fires at most once, so a
        /// Stop/Start pair on every change means a burst of changes gives one update 500 ms after
        /// the last one.
        /// </summary>
        Timer updateTimer = new Timer(500) { AutoReset = false };
        public ExposedEditor()
        {
        }

        public void Closing()
        {
        }

        /// <summary>
        /// Within this class, every call to OnUpdate passes false.
        /// </summary>
        internal delegate void UpdateHandler(bool softupdate);

        public event UpdateHandler Update;

        public void Generate()
        {
            // This is the container that new controls go into. It starts as this panel and
            // switches to the inner StackPanel of each PTitle's Expander, so later parameters nest
            // under the most recent title.
            Panel panel = this;

            this.BeginAnimation(OpacityProperty, opacity);

            this.Children.Clear();

            // With no parameters, the panel shows only a message, and the timer handler is not
            // attached by this call.
            if (Parameters == null || Parameters.Count == 0)
            {
                this.Children.Add(new TextBlock { Text = "This node does not have any properties.", Margin = new Thickness(24) });
                return;
            }

            this.VerticalAlignment = VerticalAlignment.Top;

            foreach (var param in Parameters)
            {
                // A PTitle whose ParamType is Title produces only the section header. Any other
                // ParamType falls through to the switch, and its control goes inside the new
                // section.
                if (param is PTitle)
                {
                    var ex = new Expander() { Header = param.Name.ToUpper(), DataContext = param };

                    // IsOpen is bound two-way, so expanding or collapsing a section is stored on
                    // the title parameter.
                    ex.SetBinding(Expander.IsExpandedProperty, new Binding("IsOpen") { Mode = BindingMode.TwoWay });
                    
                    var g = new StackPanel();
                    ex.Content = g;
                    panel = g;

                    this.Children.Add(ex);

                    if (param.ParamType == ParamaterType.Title)
                        continue;
                }
                
                switch (param.ParamType)
                {
                    case ParamaterType.Double:
                    case ParamaterType.Int:

                        var slider = BindSlider(param);
                        panel.Children.Add(slider);
                        break;

                    case ParamaterType.Boolean:

                        panel.Children.Add(BindToggle(param as PBoolean));

                        break;

                    case ParamaterType.Choice:

                        panel.Children.Add(BindCombo(param as PChoice));

                        break;

                    case ParamaterType.Guid:

                        // Passes this layer's index in the graph's layer list. BindGuid lists only
                        // the layers that come before it.
                        panel.Children.Add(BindGuid(param as PGuid, ((ObservableCollection<LayerBase>)GraphManager.Instance.Layers).IndexOf(Layer)));

                        break;

                    case ParamaterType.String:

                        panel.Children.Add(BindFileInput(param as PString));

                        break;

                    case ParamaterType.Range:

                        panel.Children.Add(BindRange(param as PRange));

                        break;

                    // Parameter types not handled above get no control.
                    default:
                        break;
                }
            }

            // The handler is removed before it is added, so repeated calls keep a single handler.
            updateTimer.Elapsed -= UpdateTimer_Elapsed;
            updateTimer.Elapsed += UpdateTimer_Elapsed;
        }

        /// <summary>
        /// The flag is set first so that changes raised while unbinding and clearing do not trigger
        /// Update.
        /// </summary>
        public void Dispose()
        {
            isUnloading = true;
            UnbindAll();
            this.Children.Clear();
        }

        /// <summary>
        /// ValueA and ValueB are bound two-way. Unlike the sliders, a range change raises Update at
        /// once, without the timer.
        /// </summary>
        private UIElement BindRange(PRange param)
        {
            var d = new RangeSlider();
            d.Name = param.Name;
            d.MinValue = param.Min;
            d.MaxValue = param.Max;
            d.IsSnapToTickEnabled = false;
            d.SmallChange = param.SmallStep;
            d.DataContext = param;

            d.SetBinding(RangeSlider.ValueAProperty, new Binding("ValueA") { Mode = BindingMode.TwoWay });
            d.SetBinding(RangeSlider.ValueBProperty, new Binding("ValueB") { Mode = BindingMode.TwoWay });

            d.SetBinding(VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            d.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));
			d.ValueChanged += new RangeSlider.OnValueChangedHandler(D_ValueChanged);
            return d;
        }

		private void D_ValueChanged(object sender)
		{
			var d = sender as RangeSlider;

            string name = (d.DataContext as PRange).Name;

			GaeaLog.Instance.Info($"{name} value changed to {d.ValueA}::{d.ValueB}");

			OnUpdate(false);
		}

		private SliderX BindSlider(Parameter param)
        {
            // A hidden parameter gets a zero-height, transparent slider with no bottom margin
            // rather than a collapsed one. A visible one is 26 high with an 8 bottom margin.
            var d = new SliderX()
            {
                Name = string.IsNullOrEmpty(param.NickName) ? param.Name : param.NickName,
                DataContext = param,
                SingleMode = param.Independent,
                Height = param.IsVisible ? 26 : 0,
                Opacity = param.IsVisible ? 1 : 0,
                Margin = new Thickness(0, 0, 0, param.IsVisible ? 8 : 0)
            };

            if (param.LabelColor != null)
                d.Foreground = param.LabelColor;

            d.MainSlider.DataContext = param;
            d.SetBinding(SliderX.ValueProperty, new Binding("Value") { Mode = BindingMode.TwoWay, NotifyOnSourceUpdated = true, NotifyOnTargetUpdated = true });

            // Generate calls this only for Double and Int, so any non-Double parameter is read as
            // a PInt.
            if (param.ParamType == ParamaterType.Double)
            {
                PDouble pd = param as PDouble;
                d.MaxValue = pd.Max;
                d.MinValue = pd.Min;
                d.SmallChange = pd.SmallStep;
            }
            else
            {
                PInt pi = param as PInt;
                d.MaxValue = pi.Max;
                d.MinValue = pi.Min;
                d.SmallChange = (double)pi.SmallStep;
            }

            d.RaiseSliderChanged(false);
            d.IsEnabled = param.IsVisible;

            // Unlike the other controls, the slider's IsEnabled follows IsVisible rather than
            // IsEnabled.
            d.SetBinding(IsEnabledProperty, new Binding("IsVisible"));

            d.ValueChanged += new SliderX.ValueChangedHandler(Slider_ValueChanged);

            return d;
        }

        /// <summary>
        /// Logs the reason and restarts the debounce timer instead of raising Update directly.
        /// </summary>
        private void Slider_ValueChanged(object sender, string reason)
        {
            GaeaLog.Instance.Info(reason);
            updateTimer.Stop();
            updateTimer.Start();
        }

        /// <summary>
        /// Walks only the direct children, so each Expander section is passed to Unbind as a single
        /// element.
        /// </summary>
        private void UnbindAll()
        {
            foreach (DependencyObject o in this.Children)
            {
                Unbind(o);
            }

            BindingOperations.ClearAllBindings(this);
        }

        private void Unbind(DependencyObject o)
        {
            // GetType equality matches only the exact type, not derived types.
            if (o.GetType() == typeof(FrameworkElement))
            {
                (o as FrameworkElement).DataContext = null;
            }

            if (o.GetType() == typeof(Gaea.UI.Controls.SliderX))
            {
                var ms = o as SliderX;

                ms.MainSlider.DataContext = null;
                BindingOperations.ClearAllBindings(ms.MainSlider);
                BindingOperations.ClearAllBindings(ms.ReadOnlySlider);

                ms.MainSlider.ValueChanged -= MainSlider_ValueChanged;
            }
            
            BindingOperations.ClearAllBindings(o);
        }


        /// <summary>
        /// The parameter from the most recent MainSlider_ValueChanged. It is not cleared after use,
        /// so later timer ticks mark the same layer again.
        /// </summary>
        Parameter toInvalidate = null;


        private void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            toInvalidate = (sender as Slider).DataContext as Parameter;

            updateTimer.Stop();
            updateTimer.Start();
        }


        /// <summary>
        /// Runs the update on the UI thread at Render priority. First throws if no layer's ID
        /// matches the parameter's LayerID.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                if (toInvalidate != null)
                {
                    GraphManager.Instance.Layers.
                        First(l => l.ID == toInvalidate.LayerID).
                            OutputInvalidated = true;
                }
                OnUpdate(false);
            }));
        }
        /// <summary>
        /// Value is bound two-way. Checked and Unchecked each log the change and raise Update at
        /// once.
        /// </summary>
        private CheckBox BindToggle(PBoolean param)
        {
            var c = new CheckBox()
            {
                Content = string.IsNullOrEmpty(param.NickName) ? param.Name : param.NickName,

                DataContext = param,
                Style = this.FindResource("OptionCheckBox") as Style,
                Margin = new Thickness(2, 0, 0, 8),
                IsChecked = param.Value
            };

            c.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Value") { Mode = BindingMode.TwoWay });

            c.SetBinding(VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            c.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

            c.Checked += (_, __) =>
            {
                GaeaLog.Instance.Info($"{param.Name} Checked");
                OnUpdate(false);
            };

            c.Unchecked += (_, __) =>
            {
                GaeaLog.Instance.Info($"{param.Name} Unchecked");
                OnUpdate(false);
            };

            return c;
        }

        /// <summary>
        /// SelectedIndex is bound two-way to Value, so the parameter stores the position of the
        /// chosen option in Options.
        /// </summary>
        private FrameworkElement BindCombo(PChoice pChoice)
        {
            var cb = new ComboBox { DataContext = pChoice, ItemsSource = pChoice.Options, SelectedIndex = pChoice.Value };

            cb.Name = string.IsNullOrEmpty(pChoice.NickName) ? pChoice.Name : pChoice.NickName;
            cb.Style = this.FindResource("LiteComboBox") as Style;

            cb.SetBinding(Selector.SelectedIndexProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            cb.SetBinding(VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            cb.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

            cb.SelectionChanged += Cb_SelectionChanged;

            return cb;
        }

        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;

            string name = (cb.DataContext as PChoice).Name;

            GaeaLog.Instance.Info($"{name} value changed to {cb.SelectedValue}");

            OnUpdate(false);
        }

        /// <summary>
        /// Has no binding for the selection. Each item's Tag holds a layer ID, and the item whose
        /// ID equals pGuid.Value starts out selected. Cb_SelectionChanged1 writes the choice back.
        /// </summary>
        private UIElement BindGuid(PGuid pGuid, int index)
        {
            var cb = new ComboBox { DataContext = pGuid, Style = this.FindResource("LiteComboBox") as Style };

            // Every layer before this one is listed. When the
            // layer is not found, index is -1 and the list is empty.
            for (int i = 0; i < index; i++)
            {
                cb.Items.Add(new ComboBoxItem() {
                    Content = GraphManager.Instance.Layers[i].Name,
                    Tag = GraphManager.Instance.Layers[i].ID,
                    IsSelected = (GraphManager.Instance.Layers[i].ID == pGuid.Value)
                }
				);
            }

            cb.Name = pGuid.Name;

            cb.SetBinding(VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            cb.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

            cb.SelectionChanged += Cb_SelectionChanged1;

            return cb;
        }

        private void Cb_SelectionChanged1(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;

            string name = (cb.DataContext as PGuid).Name;

            // Items are layers 0 to index-1 in order, so SelectedIndex is also the index into
            // Layers. For example, choosing the third item stores Layers[2].ID.
            GaeaLog.Instance.Info($"{name} value changed to {cb.SelectedValue}");

            (cb.DataContext as PGuid).Value = GraphManager.Instance.Layers[cb.SelectedIndex].ID;

            OnUpdate(false);
        }

        /// <summary>
        /// The title shows only the file name of the current path, or "..." when no file is set.
        /// Filename is bound two-way to Value.
        /// </summary>
        private UIElement BindFileInput(PString pString)
        {
            var filebutton = new FileButton
            {
                Name = string.IsNullOrEmpty(pString.NickName) ? pString.Name : pString.NickName,
                Title = string.IsNullOrEmpty(pString.Filename) ? "..." : Path.GetFileName(pString.Filename),
                DataContext = pString,
                Filter = pString.Filter
            };

            // DefaultPath is assigned only when it is non-empty, so otherwise the FileButton keeps
            // its own default.
            if (!string.IsNullOrEmpty(pString.DefaultPath))
            {
                filebutton.DefaultPath = pString.DefaultPath;
            }

            filebutton.SetBinding(FileButton.FilenameProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            filebutton.SetBinding(VisibilityProperty, new Binding("IsVisible") { Converter = Bvc });
            filebutton.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));

            filebutton.FilenameChanged += (fb) =>
            {
                GaeaLog.Instance.Info($"{pString.Name} changed to {filebutton.Filename}");
                OnUpdate(false);
            };

            return filebutton;
        }

        /// <summary>
        /// Every change path ends here. Nothing is raised after Dispose, or when no handler is
        /// attached to Update.
        /// </summary>
        protected virtual void OnUpdate(bool softupdate = false)
        {
            if (isUnloading)
                return;

            Update?.Invoke(softupdate);
        }
    }
}
