/*
 * Implements a WPF radio button that stands for a group of Stroke tools, shows one of them as its
 * current choice, and lets the user pick another from a context menu. Other code fills the tools
 * list, then calls Initialize, which builds the menu and takes the label, tooltip and Tag from the
 * first stroke. The menu opens when the right button is released, or when the left button is held
 * for 250 ms. Choosing a menu item stores its stroke in Tag, relabels the button, raises
 * ToolChanged with whether a preset was chosen, and checks the button.
 */
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Gaea.Engine.Core.Painter;
using Gaea.GlobalInterface;
using Gaea.Injection.Factory;
using Gaea.ResxInterface.Resx;
using Gaea.Services.Preset;

namespace Gaea.UI.Controls
{
    public class ToolButton : RadioButton
    {
        /// <summary>
        /// Fires once, 250 ms after a left press, because AutoReset is off. A release before then
        /// stops it, so only a long press opens the menu. Elapsed runs on a thread-pool thread,
        /// which is why Hold_Elapsed goes through the Dispatcher.
        /// </summary>
        private readonly Timer holdTimer;

        /// <summary>
        /// Strokes offered by this button, filled before Initialize. List order matters: the first
        /// entry becomes the initial choice, and the menu sections follow the list order.
        /// </summary>
        internal List<Stroke> tools;

        /// <summary>
        /// Backing delegate for ToolChanged, updated without locks by the event accessors.
        /// </summary>
        private ToolChangedHandler toolChanged;

        public ToolButton()
        {
            holdTimer = new Timer(250) {AutoReset = false};
            tools = new List<Stroke>();

            holdTimer.Elapsed += Hold_Elapsed;

            MouseRightButtonUp += ToolButton_MouseRightButtonUp;
        }

        private void ToolButton_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // ContextMenu stays null until BuildContextMenu has run, so a right-click before
                // Initialize does nothing.
                if (ContextMenu == null)
                {
                    return;
                }

                ContextMenu.IsOpen = true;
            }
            catch (System.Exception e0)
            {
                // Each handler reports the exception with its local state and rethrows it, so
                // callers still see the failure.
                ExceptionTrackingService.TrackException(e0, this, sender, e);
                throw;
            }
        }

        internal void Initialize()
        {
            object text = default;
            try
            {
                // The menu is assigned before tools[0] is read, so an empty list still leaves an
                // empty menu behind when the index below throws.
                BuildContextMenu();

                // Requires at least one stroke: the label and Tag both come from the first entry,
                // so with an empty list this throws ArgumentOutOfRangeException.
                var newitem = tools[0];
                var header = ToolManager.GetInstance().JTC(newitem);
                text = header;
                ToolTip = header;
                Content = text;
                // Tag holds the currently selected stroke; both menu click handlers replace it.
                Tag = tools[0];

                // Discards any hold timing begun before initialization, so a pending tick cannot
                // open the fresh menu.
                holdTimer.Stop();
            }
            catch (System.Exception e)
            {
                ExceptionTrackingService.TrackException(e, this, text);
                throw;
            }
        }

        /// <summary>
        /// Each stroke gets two top-level items: a preset submenu with an empty header, then an
        /// item for the stroke itself. Presets are looked up through PresetManager's B, keyed by
        /// ToolManager's JTC of the stroke.
        /// </summary>
        private void BuildContextMenu()
        {
            ContextMenu menu = default;
            List<Stroke>.Enumerator enumerator = default;
            Stroke stroke = default;
            MenuItem presetMenu = default, originalMenu = default;
            int i = default;
            List<Preset>.Enumerator enumerator1 = default;
            Preset i1 = default;
            Stroke clonedTool = default;
            MenuItem mi = default;
            try
            {
                menu = new ContextMenu
                {
                    PlacementTarget = this,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    HorizontalOffset = 0,
                    VerticalOffset = 8
                };

                enumerator = tools.GetEnumerator();

                try
                {
                    while (enumerator.MoveNext())
                    {
                        stroke = enumerator.Current;

                        presetMenu = new MenuItem
                        {
                            Header = ""
                        };
                        presetMenu.Items.Clear();

                        var presets = PresetManager.GetInstance().B(ToolManager.GetInstance().JTC(stroke));

                        // The preset counter restarts at 1 for every stroke, so numbering is per
                        // submenu.
                        i = 1;

                        enumerator1 = presets.GetEnumerator();

                        try
                        {
                            while (enumerator1.MoveNext())
                            {
                                i1 = enumerator1.Current;

                                // Each preset gets a new instance of the stroke's runtime type,
                                // which therefore needs a public parameterless constructor. The
                                // original stroke in tools is left untouched.
                                var clonedTool1 = clonedTool = System.Activator.CreateInstance(stroke.GetType()) as Stroke;
                                clonedTool.E();

                                GlobalUI.C(PresetManager.GetInstance().C(i1), StrokeManager.GetInstance().C(clonedTool1));

                                // For i from 1 to 9 the header comes from a resource format using
                                // i and CK, with a left padding of 32; from 10 on it is CK alone,
                                // or empty if CK is null, with a padding of 12. For example, the
                                // 3rd preset gets the formatted label, while the 10th gets only
                                // its CK. 0x0A equals 10, so both choices switch at the same
                                // point.
                                var mi1 = mi = new MenuItem
                                {
                                    Header = i >= 10 ? i1.CK ?? "" : string.Format(SA.DF.Q(6538), i, i1.CK),
                                    Tag = clonedTool1,
                                    ToolTip = i1.RK,
                                    Padding = i < 0x0A ? new Thickness(32, 6, 16, 6) : new Thickness(12, 6, 16, 6)
                                };
                                mi1.Click += M_Click_Preset;

                                // The first preset adds a disabled heading and a separator before
                                // itself, so any submenu with presets holds at least three items.
                                if (i == 1)
                                {
                                    presetMenu.Items.Add(new MenuItem
                                    {
                                        Header = SA.DF.Q(6523),
                                        IsEnabled = false 
                                    });
                                    presetMenu.Items.Add(new Separator());
                                }

                                presetMenu.Items.Add(mi1);

                                i++;
                            }
                        }
                        finally
                        {
                            enumerator1.Dispose();
                        }
                        
                        // Fewer than three items means no preset was added, because the submenu
                        // was cleared above. A disabled placeholder is shown instead.
                        if (presetMenu.Items.Count < 3)
                        {
                            presetMenu.Items.Add(new MenuItem
                            {
                                Header = SA.DF.Q(39766),
                                IsEnabled = false
                            });
                        }

                        menu.Items.Add(presetMenu);

                        // The plain item tags the stroke instance from tools itself, not a clone,
                        // so choosing it shares that object.
                        originalMenu = new MenuItem
                        {
                            Header = ToolManager.GetInstance().JTC(stroke),
                            Tag = stroke,
                            Margin = new Thickness(0, 6, 0, 8)
                        };
                        originalMenu.Click += M_Click;
                        menu.Items.Add(originalMenu);
                    }
                }
                finally
                {
                    enumerator.Dispose();
                }
                
                // Assigned only after every item is built, so an exception while building leaves
                // the previous menu in place.
                ContextMenu = menu;
            }
            catch (System.Exception e)
            {
                ExceptionTrackingService.TrackException(e, this, menu, enumerator, stroke, presetMenu, originalMenu, i, enumerator1, i1, clonedTool, mi);
                throw;
            }
        }

        private void M_Click(object sender, RoutedEventArgs e)
        {
            string text = default;
            try
            {
                // Assumes the sender is a MenuItem; its header text becomes both the label and the
                // tooltip.
                var header = (sender as MenuItem).Header.ToString();
                text = header;
                ToolTip = header;
                Content = text;
                Tag = (sender as MenuItem).Tag;
                
                // false marks a plain tool choice. Subscribers are notified before the button
                // becomes checked.
                RaiseToolChanged(false);

                IsChecked = true;
                IsChecked = true;
            }
            catch (System.Exception e0)
            {
                ExceptionTrackingService.TrackException(e0, this, sender, e, text);
                throw;
            }
        }

        private void M_Click_Preset(object sender, RoutedEventArgs e)
        {
            string text = default;
            try
            {
                // The cloned stroke holding the preset settings becomes the current tool.
                Tag = (sender as MenuItem).Tag;
                // The label is taken from the stroke through JTC, not from the numbered menu
                // header.
                var header = ToolManager.GetInstance().JTC(Tag as Stroke);
                text = header;
                ToolTip = header;
                Content = text;
                
                RaiseToolChanged(true);

                IsChecked = true;
                IsChecked = true;
            }
            catch (System.Exception e0)
            {
                ExceptionTrackingService.TrackException(e0, this, sender, e, text);
                throw;
            }
        }

        private void Hold_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Queued at Background priority on the UI thread, because the timer callback
                // cannot touch the control directly.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(OpenContextMenu));
            }
            catch (System.Exception e0)
            {
                ExceptionTrackingService.TrackException(e0, this, sender, e);
                throw;
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                // Each press restarts the hold timing before normal radio-button handling runs.
                holdTimer.Start();
                base.OnMouseLeftButtonDown(e);
            }
            catch (System.Exception e0)
            {
                ExceptionTrackingService.TrackException(e0, this, e);
                throw;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            try
            {
                // Stopping here cancels the long press if the button is released within 250 ms.
                holdTimer.Stop();
                base.OnMouseLeftButtonUp(e);
            }
            catch (System.Exception e0)
            {
                ExceptionTrackingService.TrackException(e0, this, e);
                throw;
            }
        }

        /// <summary>
        /// isPreset is true when the choice came from a preset submenu.
        /// </summary>
        public delegate void ToolChangedHandler(bool isPreset);
        
        public event ToolChangedHandler ToolChanged
        {
            add
            {
                ToolChangedHandler handler = default, handler2 = default, handler3 = default;

                try
                {
                    // Compare-and-swap loop: it combines the handler with the value last read and
                    // stores the result only if the field is still unchanged; otherwise it retries
                    // with the new value, so concurrent subscriptions are not lost.
                    handler = toolChanged;
                    do
                    {
                        handler2 = handler;
                        handler3 = handler2 + value;
                        handler = System.Threading.Interlocked.CompareExchange(ref toolChanged, handler3, handler2);
                    } while (handler != handler2);
                }
                catch (System.Exception e)
                {
                    ExceptionTrackingService.TrackException(e, this, value, handler, handler2, handler3);
                    throw;
                }
            }

            remove
            {
                ToolChangedHandler handler = default, handler2 = default, handler3 = default;
                try
                {
                    // Same retry loop as add, removing the handler instead.
                    handler = toolChanged;
                    do
                    {
                        handler2 = handler;
                        handler3 = handler2 - value;
                        handler = System.Threading.Interlocked.CompareExchange(ref toolChanged, handler3, handler2);
                    } while (handler != handler2);
                }
                catch (System.Exception e)
                {
                    ExceptionTrackingService.TrackException(e, this, value, handler, handler2, handler3);
                    throw;
                }
            }
        }

        protected virtual void RaiseToolChanged(bool isPreset)
        {
            try
            {
                // The local copy keeps a concurrent unsubscribe between the null check and the
                // call from causing a null dereference.
                var handlerInstance = toolChanged;
                if (handlerInstance == null)
                    return;

                handlerInstance.Invoke(isPreset);
            }
            catch (System.Exception e)
            {
                ExceptionTrackingService.TrackException(e, this, isPreset);
                throw;
            }
        }
        
        private void OpenContextMenu()
        {
            try
            {
                // Reached from the hold timer through the Dispatcher; it does nothing before
                // Initialize has built a menu.
                if (ContextMenu == null)
                {
                    return;
                }

                ContextMenu.IsOpen = true;
            }
            catch (System.Exception e)
            {
                ExceptionTrackingService.TrackException(e, this);
                throw;
            }
        }
    }
}
