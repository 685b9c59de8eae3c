/*
 * Builds a horizontal strip of slider controls from a parameter list and tells listeners when a
 * slider moves. Generate clears the panel, skips parameters that should not display, and opens an
 * expander at each category. It places a SliderX for each double or int parameter into the latest
 * expander, or into the strip itself before any category. Each slider is bound two-way to its
 * parameter's Value, and its inner slider's ValueChanged raises Update with false. Dispose sets an
 * unloading flag that silences Update, then unbinds and removes the children.
 */
using System;
using System.Linq;
using Gaea.Engine.Core.Parameters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Gaea.UI.Controls;

namespace Gaea.UI.Editors
{
    class ToolbarEditor : StackPanel, IEditor, IDisposable
    {
        public BooleanToVisibilityConverter Bvc = new BooleanToVisibilityConverter();

        /// <summary>
        /// Once Dispose sets this, OnUpdate drops every notification, including any fired while
        /// controls are being torn down.
        /// </summary>
        bool isUnloading = false;
        public bool ShowAdvanced { get; set; }
        public string UndoReason { get; set; }

        /// <summary>
        /// Copied onto each slider when it is built, so a later change only affects sliders made by
        /// the next Generate.
        /// </summary>
        public bool SliderPreviews { get; set; } = true;

        public ParamList Parameters { get; set; }

        public int LayerIndex { get; set; }

        public void Closing()
        {
        }

        public void Ingest(string msg)
        {
        }

        public bool IsExplicit { get; set; }

        public event EditorUpdated Update;

        public event RequestSendMessage RequestSendMessage;

        public void Generate()
        {
            Orientation = Orientation.Horizontal;

            // Each call rebuilds the strip from scratch from the current Parameters and
            // ShowAdvanced.
            this.Children.Clear();

            if (Parameters == null || Parameters.Count == 0)
            {
                this.Children.Add(new TextBlock() { Text = "This node does not have any properties." });
                return;
            }

            // Target panel for new sliders; it starts as the strip itself, so sliders before the
            // first category sit directly in the horizontal row.
            Panel cur = this;

            this.VerticalAlignment = VerticalAlignment.Top;

            foreach (Parameter p in Parameters)
            {
                /// handle expanders and advanced
                if (!p.ShouldDisplay()) continue;

                if (p.Type == ParamaterType.CATEGORY)
                {
                    // A category opens a new expander; every following slider goes into
                    // it until the next one. It starts expanded only when the parameter is
                    // advanced and ShowAdvanced is on.
                    Expander ex = new Expander() { Header = p.Name, IsExpanded = p.Advanced && ShowAdvanced };

                    StackPanel sp = new StackPanel();
                    ex.Content = sp;
                    cur = sp;
                    this.Children.Add(ex);
                    continue;
                }

                // Only DOUBLE and INT parameters get a control; any other displayable type adds
                // nothing.
                switch (p.Type)
                {
                    case ParamaterType.DOUBLE:
                    case ParamaterType.INT:
                        {
                            SliderX ctrl = BindSlider(p);
                            cur.Children.Add(ctrl);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Setting DataContext to the parameter lets the Value binding below resolve against it.
        /// </summary>
        SliderX BindSlider(Parameter param)
        {
            var ctrl = new SliderX();
            ctrl.Title = param.Name;
            ctrl.DataContext = param;
            ctrl.SliderPreviews = SliderPreviews;
            ctrl.UseSliders = false;
            // One eighteenth of the maximized primary screen width, never under 222: 1920 / 18 ≈
            // 106.7 gives 222, while 5120 / 18 ≈ 284.4 gives 284.4.
            ctrl.Width = Math.Max(SystemParameters.MaximizedPrimaryScreenWidth / 18, 222);
            ctrl.VerticalAlignment = VerticalAlignment.Stretch;
            ctrl.Margin = new Thickness(0, 2, 4, 2);

            if (param.ValueColor != null)
            {
                ctrl.slider.Foreground = param.ValueColor;
                ctrl.inpSlider.Foreground = param.ValueColor;
                ctrl.txtMid.Foreground = param.ValueColor;
                ctrl.txt2.Foreground = param.ValueColor;
            }

            // With no Source set, the path resolves on the DataContext, so edits write back to the
            // parameter's Value.
            ctrl.SetBinding(SliderX.ValueProperty, new Binding()
            {
                Path = new PropertyPath("Value"),
                Mode = BindingMode.TwoWay,
                NotifyOnSourceUpdated = true,
                NotifyOnTargetUpdated = true,
                
            });

            // Relies on a DOUBLE parameter being a PDouble and every other type reaching here
            // being a PInt, because as yields null on a mismatch.
            if (param.Type == ParamaterType.DOUBLE)
            {
                PDouble p = param as PDouble;
                ctrl.SetSoftRange(p.softMin, p.softMax);
                ctrl.SetDefault(p.Default);
                ctrl.SetIncStep(p.incStep);
            }
            else
            {
                PInt p = param as PInt;
                ctrl.SetSoftRange(p.softMin, p.softMax);
                ctrl.SetDefault(p.Default);
                ctrl.SetIncStep(p.incStep);
            }

            ctrl.SetEditMode(false);

            // The handler goes on the inner slider, not on SliderX itself, and Unbind detaches it
            // from the same place.
            ctrl.slider.ValueChanged += MainSlider_ValueChanged;

            return ctrl;
        }

        /// <summary>
        /// Walks only the strip's direct children, then clears the strip's own bindings.
        /// </summary>
        void UnbindAll()
        {
            foreach (DependencyObject o in this.Children)
            {
                Unbind(o);
            }
            BindingOperations.ClearAllBindings(this);
        }

        void Unbind(DependencyObject o)
        {
            // Both checks compare exact runtime types, so subclasses of FrameworkElement or
            // SliderX do not match.
            if (o.GetType() == typeof(FrameworkElement))
            {
                (o as FrameworkElement).DataContext = null;
            }

            if (o.GetType() == typeof(SliderX))
            {
                SliderX sl = o as SliderX;
                BindingOperations.ClearAllBindings(sl.slider);
                BindingOperations.ClearAllBindings(sl.inpSlider);
                sl.slider.ValueChanged -= MainSlider_ValueChanged;
            }
           
            BindingOperations.ClearAllBindings(o);
        }

        private void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            OnUpdate(false);
        }

        protected virtual void OnUpdate(bool softupdate = false)
        {
            if (isUnloading) return;

            // Copying the delegate first keeps the null check and the call acting on the same
            // handler list.
            EditorUpdated del = Update;
            if (del == null) return;
            del(softupdate);
        }

        public void Dispose()
        {
            // Set before unbinding so that value changes during teardown do not reach listeners.
            isUnloading = true;

            UnbindAll();
            Children.Clear();
        }
    }
}
