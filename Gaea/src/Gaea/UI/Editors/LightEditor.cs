using Gaea.Internals;
using Gaea.UI.Controls;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Gaea.UI.Editors
{
    internal class LightEditor : EditorBase
    {
        private bool avoid;
        private SliderX sAz, sEl;

        private Gaea.UI.Controls.SunControl sun;

        public LightEditor() : base()
        {
        }

        public override void BeforeGeneration()
        {
            StackPanel l = null;

            try
            {
                if (Children.Count > 0)
                {
                    return;
                }

                // Add our some fixed params
                sun = new SunControl
                {
                    Margin = new Thickness(0, 16, 0, 16),
                    _az = Node.EC("Sun azimuth"),
                    _el = Node.EC("Sun elevation")
                };
                sun.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("IsVisible") { Converter = new BooleanToVisibilityConverter() });

                // create widgets
                AddParams(new[]
                {
                    "Sun elevation", "Sun azimuth"
                });

                l = new StackPanel();
                l.Children.Add(sun);
                sAz = AddSlider(Node.U("Sun azimuth", 0.0d));
                sEl = AddSlider(Node.U("Sun elevation", 0.0d));
                l.Children.Add(sAz);
                l.Children.Add(sEl);

                panel.Children.Add(new Expander
                {
                    Header = "LIGHT",
                    IsExpanded = true,
                    Content = l,
                    Tag = "noline"
                });

                sAz.ValueChanged += SunSlider_ValueChanged;
                sEl.ValueChanged += SunSlider_ValueChanged;

                sun.SunPositionChanged += Sun_SunPositionChanged;
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        public override void AfterGeneration()
        {
            try
            {
                Timer t = new Timer(150.0d) { AutoReset = false }; // timer is in milliseconds

                t.Elapsed += new ElapsedEventHandler((ss, ee) =>
                {
                    try
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                        {
                            try
                            {
                                sun.UpdatePos(Converters.ToFloat(Node.U("Sun azimuth", 0.0d)), Converters.ToFloat(Node.U("Sun elevation", 0.0d)));
                                UpdateIconSet3D();
                            }
                            catch (Exception ex)
                            {
                                LoggingService.LogError(ex);
#if DEBUG
                                Console.WriteLine(ex.ToString());
#endif
                                throw;
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError(ex);
#if DEBUG
                        Console.WriteLine(ex.ToString());
#endif
                        throw;
                    }
                });
                t.Start();
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        private void SunSlider_ValueChanged(object sender, string reason)
        {
            try
            {
                if (avoid)
                {
                    return;
                }
                sun.UpdatePos(Converters.ToFloat(Node.U("Sun azimuth", 0.0d)), Converters.ToFloat(Node.U("Sun elevation", 0.0d)));
                UpdateIconSet3D();
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        private void Sun_SunPositionChanged(object sender, double distance, double degrees)
        {
            try
            {
                avoid = true;
                Node.U("Sun azimuth", 0.0d).setD(degrees);
                Node.U("Sun elevation", 0.0d).setD(distance);
                sAz.GetBindingExpression(SliderX.ValueProperty).UpdateTarget();
                sEl.GetBindingExpression(SliderX.ValueProperty).UpdateTarget();
                avoid = false;
                UpdateIconSet3D();
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        public override void BeforeUpdate()
        {
            try
            {
                sun.Update();
                UpdateIconSet3D();
                BatchWaiter.StartTask(this);
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }

        private void Update3DSky()
        {
            try
            {
                try
                {
                    string[] args = new string[] { "0x18", (Converters.ToFloat(Node.U("Sun elevation", 0.0d)) - 2.0d).ToString("##"), (180.0d + Converters.ToFloat(Node.U("Sun azimuth", 0.0d))).ToString("##") };

                    Viewport.OpenGL2.evtE_SETSUN(args);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError(ex);
#if DEBUG
                Console.WriteLine(ex.ToString());
#endif
                throw;
            }
        }
    }
}
