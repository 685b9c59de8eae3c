/*
 * Provides the parameter editor for an island generator: a button that opens or closes an IslandUI
 * in the main window's preview area, plus sliders for the Breakage, Complexity and Seed
 * parameters. Each slider movement restarts a one-shot 500 ms timer. When the timer fires, the
 * work is marshalled to the UI thread, where OnUpdate regenerates the open IslandUI and raises
 * Update. Generate must run before slider changes have any effect, because it creates the sliders
 * and attaches the timer handler; Dispose later stops the timer and detaches that handler.
 */
using System.Windows.Controls;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using System;
using System.Windows;
using Gaea.UI.Sliders;
using System.Windows.Data;
using Gaea.UI.Controls;
using Gaea.UI.Editors.Dialogs;
using System.Windows.Threading;
using System.Timers;
using NLog;

namespace Gaea.UI.Editors
{
    public class IslandEditor : StackPanel, IGeneratorParamEditor, IDisposable
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// True while the IslandUI is hosted in the preview container; B_Click flips it and
        /// OnUpdate reads it to decide whether to regenerate the island view.
        /// </summary>
        bool EditorVisible;

        public string UndoReason { get; set; }

        public void Dispose()
        {
            updateTimer.Stop();
            updateTimer.Elapsed -= UpdateTimer_Elapsed;
            updateTimer.Dispose();
            mui = null;
        }

        /// <summary>
        /// Ensures the Elapsed handler is attached only once, because Generate can run repeatedly
        /// and each extra subscription would raise Update again per tick.
        /// </summary>
        bool init;

        /// <summary>
        /// One-shot debounce timer: each slider change restarts it, so a burst of changes produces
        /// a single update 500 ms after the last one.
        /// </summary>
        Timer updateTimer = new Timer(500)
        {
            AutoReset = false
        };

        public IslandEditor()
        {
            
        }

        public LayerBase Layer { get; set; }
        public ParamList Parameters { get; set; }

        /// <summary>
        /// Rebuilds every child on each call, so the sliders are fresh and bound to the current
        /// Parameters; the button is added first because Mui_Closing reaches it as Children[0].
        /// </summary>
        public void Generate()
        {
            try
            {
                Button b = new Button
                {
                    Content = "Edit Island...",
                    Style = (Style)this.FindResource("DarkButton"),
                    Padding = new Thickness(16),
                    Margin = new Thickness(24),
                };
                b.Click += B_Click;
                Children.Clear();
                Children.Add(b);
                Children.Add(BindSlider(Parameters.GetParameter("Breakage", 0)));
                Children.Add(BindSlider(Parameters.GetParameter("Complexity", 0)));
                Children.Add(BindSlider(Parameters.GetParameter("Seed", 0)));

                if(!init)
                {
                    updateTimer.Elapsed += UpdateTimer_Elapsed;
                    init = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Closing()
        {
            
        }

        public event EditorUpdated Update;

        private void B_Click(object sender, RoutedEventArgs e)
        {
            MainWindow main = Window.GetWindow(this) as MainWindow;

            // Closing path: empties and collapses the preview area, then reuses Mui_Closing to
            // re-enable the button and raise Update(false).
            if (EditorVisible)
            {
                main.previewContainer.Children.Clear();
                main.previewContainer.Visibility = Visibility.Collapsed;
                Mui_Closing(null, null);
                (sender as Button).Content = "Edit Island...";
                EditorVisible = false;                       
            }
            else
            {

                try
                {
                    Window owin = Window.GetWindow(this);
                    
                    // A new IslandUI is built on every open, tagged with the current graph's ID;
                    // any earlier instance is simply replaced.
                    mui = new IslandUI { GraphID = MainWindow.GetMain(Window.GetWindow(this)).mgvm.Graph.ID };
                    mui.Closing(this);
                    MainWindow.GetMain(Window.GetWindow(this)).mgvm.SetLayerType("Input");
                    EditorVisible = true;
                    (sender as Button).Content = "Close Editor";

                    main.SwitchToPreview();
                    main.previewContainer.Children.Clear();
                    main.previewContainer.UpdateTools(false);
                    main.previewContainer.Visibility = Visibility.Visible;
                    main.previewContainer.Children.Add(mui);
                }
                catch (NullReferenceException nullex)
                {
                    log.Error(nullex.ToString);
                }
                
            }
            
        }

        /// <summary>
        /// Has the signature of a CancelEventArgs handler but is also called directly with nulls
        /// from B_Click, so it must not use its arguments.
        /// </summary>
        private void Mui_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                this.Children[0].IsEnabled = true;
                Update?.Invoke(false);
            }
            catch (Exception x)
            {
                // Seems to fail after the ui is close or about to close.
                log.Error(x.ToString());
            }
        }

        /// <summary>
        /// Hidden parameters still get a slider, but with zero height, zero opacity and no bottom
        /// margin it takes no visible space.
        /// </summary>
        private SliderX BindSlider(Parameter param)
        {
            SliderX slider = new SliderX
            {
                lblTitle = { Content = param.Name.ToUpper() },
                DataContext = param,
                ToolTip = param.Description,
                Height = param.IsVisible ? 26 : 0,
                Opacity = param.IsVisible ? 1 : 0,
                Margin = new Thickness(24, 0, 0, param.IsVisible ? 8 : 0)
            };
            if (param.TextColor != null)
            {
                slider.Foreground = param.TextColor;
            }
            slider.SetBinding(SliderX.ValueProperty, new Binding("Value")
            {
                Mode = BindingMode.TwoWay,
                NotifyOnSourceUpdated = true,
                NotifyOnTargetUpdated = true
            });
            // Only Double is treated specially; every other type is read as a PInt for its range
            // and default.
            if (param.ParamaterType == ParamaterType.Double)
            {
                PDouble p = param as PDouble;
                slider.Minimum = p.Minimum;
                slider.Maximum = p.Maximum;
                slider.Default = p.DefaultValue;
            }
            else
            {
                PInt p = param as PInt;
                slider.Minimum = p.Minimum;
                slider.Maximum = p.Maximum;
                slider.Default = p.DefaultValue;
            }
            slider.Load(false);
            slider.IsEnabled = param.IsVisible;
            // The binding keeps IsEnabled tracking IsVisible after the one-time assignment above.
            slider.SetBinding(IsEnabledProperty, new Binding("IsVisible"));

            slider.slider.ValueChanged += MainSlider_ValueChanged;

            return slider;
        }

        private void Slider_OnParameterExposed(Parameter p, bool active)
        {
            p.GraphID = active ? MainWindow.GetMain(Window.GetWindow(this)).mgvm.Graph.ID : Guid.Empty ;
        }

        IslandUI mui;

        /// <summary>
        /// Example: changes at 0, 200 and 400 ms each restart the timer, so Elapsed fires once, at
        /// about 900 ms.
        /// </summary>
        void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateTimer.Stop();
            updateTimer.Start();
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so the update is posted to the
        /// control's Dispatcher before touching UI objects.
        /// </summary>
        void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => {
                OnUpdate();
               
            }));
        }

        /// <summary>
        /// Timer-driven calls always pass softupdate = false; Update is raised whether or not the
        /// editor is open.
        /// </summary>
        protected internal virtual void OnUpdate(bool softupdate = false)
        {
            if(EditorVisible)
                mui.Generate(false);
            Update?.Invoke(softupdate);
        }
    }
}
