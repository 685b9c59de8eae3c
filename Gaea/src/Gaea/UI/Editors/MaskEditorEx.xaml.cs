/*
 * Provides the parameter editor for a mask: a button that shows or hides a MaskUI in the main
 * window's preview area, plus one slider for the Power parameter. Moving the slider restarts a
 * one-shot 500 ms timer. When the timer elapses, the call is marshalled to the UI thread and
 * OnUpdate raises Update, so a drag produces one update rather than many. Generate creates the
 * controls and attaches the timer handler, and Dispose stops the timer and detaches that handler.
 */
using System.Windows.Controls;
using Gaea.Core;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Editors.EditorDialogs;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Gaea.UI.Sliders;
using System.Windows.Data;
using Gaea.UI.Controls;
using Gaea.UI.Editors.Dialogs;
using System.Windows.Threading;
using System.Timers;
using NLog;

namespace Gaea.UI.Editors
{
    public partial class MaskEditorEx : StackPanel, IGeneratorParamEditor, IDisposable
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Tracks whether the MaskUI is currently in the preview container; B_Click toggles it.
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

        public LayerBase Layer { get; set; }
        public ParamList Parameters { get; set; }

        /// <summary>
        /// Guards the Elapsed subscription so repeated Generate calls do not stack handlers and
        /// raise Update several times per tick.
        /// </summary>
        bool init;

        /// <summary>
        /// AutoReset is false, so the timer fires once per restart and does not repeat.
        /// </summary>
        Timer updateTimer = new Timer(500)
        {
            AutoReset = false
        };

        public MaskEditorEx()
        {

        }

        /// <summary>
        /// Clears and recreates the button and the Power slider on every call, so the children
        /// always reflect the current Parameters.
        /// </summary>
        public void Generate()
        {
            try
            {
                Button b = new Button
                {
                    Content = "Edit Mask...",
                    Style = (Style)this.FindResource("DarkButton"),
                    Padding = new Thickness(16),
                    Margin = new Thickness(24),
                };
                b.Click += B_Click;
                Children.Clear();
                Children.Add(b);
                Children.Add(BindSlider(Parameters.GetParameter("Power", 0d)));

                if (!init)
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

            // Closing path: empties and hides the preview area, runs OnClose, and puts the button
            // label back to its opening text.
            if (EditorVisible)
            {
                main.previewContainer.Children.Clear();
                main.previewContainer.Visibility = Visibility.Collapsed;
                OnClose(null, null);
                (sender as Button).Content = "Edit Mask...";
                EditorVisible = false;
            }
            else
            {

                try
                {
                    // Each open builds a new MaskUI bound to the current graph's ID and replaces
                    // the previous one.
                    mui = new MaskUI { GraphID = MainWindow.GetMain(Window.GetWindow(this)).mgvm.Graph.ID };
                    mui.Closing(this);
                    EditorVisible = true;
                    (sender as Button).Content = "Close Editor";

                    main.SwitchToPreview();
                    main.previewContainer.Children.Clear();
                    main.previewContainer.UpdateTools(false);
                    main.previewContainer.Visibility = Visibility.Visible;
                    main.previewContainer.Children.Add(mui);
                }
                catch(NullReferenceException nullex)
                {
                    log.Error(nullex.ToString);
                }
                
            }
            
        }

        MaskUI mui;

        /// <summary>
        /// Hidden parameters get a slider with zero height, opacity and bottom margin, so it
        /// occupies no visible space while remaining bound.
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
            // Any type other than Double is read as a PInt for Minimum, Maximum and Default.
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
            slider.SetBinding(IsEnabledProperty, new Binding("IsVisible"));

            slider.slider.ValueChanged += MainSlider_ValueChanged;

            return slider;
        }

        /// <summary>
        /// Restarting the timer on every change debounces it: with changes at 0 ms and 300 ms, a
        /// single update fires at about 800 ms.
        /// </summary>
        void MainSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateTimer.Stop();
            updateTimer.Start();
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so OnUpdate is posted to the Dispatcher at Render
        /// priority.
        /// </summary>
        void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() => {
                OnUpdate();
               
            }));
        }

        /// <summary>
        /// Only raises Update; it does not regenerate the open MaskUI.
        /// </summary>
        protected internal virtual void OnUpdate(bool softupdate = false)
        {
            Update?.Invoke(softupdate);
        }
    }
}
