using Gaea.Internals;
using Gaea.UI.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static Gaea.UI.Pane;

namespace Gaea.UI.Editors
{
    internal class ViewportEditor : EditorBase
    {
        private bool avoid;
        private SliderX sAz, sEl;

        internal Gaea.UI.Controls.Ookii.ComboXColor listHeights;
        internal Gaea.UI.Controls.Ookii.ComboXColor listMask;
        private Gaea.UI.Controls.SunControl sun;

        public ViewportEditor() : base()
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
                sun.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("IsVisible") { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });

                // create widgets
                AddParams(new[]
                {
                    "Sun elevation", "Sun azimuth", "Index", "Reverse", "Auto Level", "Terrain Colors", "IndexMask"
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

                sun.Update();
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

        internal void RefreshSun()
        {
            try
            {
                sun.UpdatePos(Converters.ToFloat(Node.U("Sun azimuth", 0.0d)), Converters.ToFloat(Node.U("Sun elevation", 0.0d)));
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
            Expander id = null;
            StackPanel sp = null;

            try
            {
                id = new Expander
                {
                    Header = "COLORS",
                    IsExpanded = false
                };

                // params
                sp = new StackPanel();
                id.Content = sp;

                listHeights = new Gaea.UI.Controls.Ookii.ComboXColor
                {
                    Style = (Style)FindResource("ComboXColor")
                };
                UIHelper.SetCaption(listHeights, "Terrain");

                listHeights.SelectionChanged -= L_SelectionChanged;

                Mouse.OverrideCursor = Cursors.Wait;
                CreateListItems(listHeights, 5);

                listHeights.SelectedIndex = Converters.ToInt(Node.M("Index", 0));

                listHeights.SelectionChanged += L_SelectionChanged;

                sp.Children.Add(listHeights);

                sp.Children.Add(AddCheckbox(Node.O("Reverse", false)));
                sp.Children.Add(AddCheckbox(Node.O("Auto Level", false)));

                // mask bar
                listMask = new Gaea.UI.Controls.Ookii.ComboXColor
                {
                    Style = (Style)FindResource("ComboXColor")
                };
                UIHelper.SetCaption(listMask, "Mask Display");

                listMask.SelectionChanged -= L2_SelectionChanged;

                CreateListItems(listMask, 6);

                listMask.SelectedIndex = Converters.ToInt(Node.M("IndexMask", 0));

                listMask.SelectionChanged += L2_SelectionChanged;

                sp.Children.Add(listMask);

                Children.Add(id);

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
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

                updateTimer.Stop();
                updateTimer.Start();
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

        private static void CreateListItems(System.Windows.Controls.ItemsControl lx, int libIndex)
        {
            System.Collections.Generic.List<BitmapSource> colors = null;

            try
            {
                lx.ItemsSource = null;
                colors = Internals.Resources.ColorSchemes.TC(libIndex);
                lx.ItemsSource = colors;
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

        private void L_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Node.M("Index", 0).setIV(listHeights.SelectedIndex);
                UpdatePreview(false);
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

        private void L2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                Node.M("IndexMask", 0).setIV(listMask.SelectedIndex);
                UpdatePreview(false);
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
    }
}
