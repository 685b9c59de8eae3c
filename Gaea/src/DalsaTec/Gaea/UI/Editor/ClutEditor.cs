/*
 * Edits a node property that holds a list of Float4 color stops, through a thumb canvas stacked
 * above an inline color picker. Selecting a thumb loads its color into the picker, and a picker
 * change recolors the selected thumb. Both a picker change and a canvas update restart a one-shot
 * debounce timer. When the timer fires, the work is sent to the UI dispatcher, which writes the
 * canvas colors back to the property and raises Changed. The constructor sets Node and Property
 * before GenerateControls because building the controls reads the property's current value.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Utilities;

namespace DalsaTec.Gaea.UI.Editor
{
    using Color = DalsaTec.Gaea.Engine.Fx.Color;
    internal class ClutEditor : ContentControl, IEditorControl
    {
        /// <summary>
        /// One-shot timer, created stopped (due time and period both Timeout.Infinite), re-armed by
        /// UpdateEventFired; its callback runs on a thread-pool thread.
        /// </summary>
        private Timer debounceTimer;
        private const int debounceInterval = 200; // Delay interval in milliseconds

        private ThumbCanvas thumbCanvas;
        private MinimalColorPicker picker;

        private Node node;
        /// <summary>
        /// Reference to the Node associated with the editor
        /// </summary>
        public Node Node
        {
            get => node;
            set => node = value;
        }

        private EditorBase editor;
        /// <summary>
        /// Reference to the Editor the control is within
        /// </summary>
        public EditorBase Editor
        {
            get => editor;
            set => editor = value;
        }

        private PropertyInfo property;
        /// <summary>
        /// The PropertyInfo object that specifies what Node Property is associated with the control.
        /// </summary>
        public PropertyInfo Property
        {
            get => property;
            set => property = value;
        }

        private IPropable obj;
        /// <summary>
        /// Used for rendered control children to store the objects they own, instead of the Node itself. 
        /// </summary>
        public IPropable AdditionalObject
        {
            get => obj;
            set => obj = value;
        }

        public void SetDefault()
        {
        }

        private IEditorControl.ChangedHandler? ChangedHandler;
        /// <summary>
        /// Each accessor reads the current delegate, tries to swap in the combined one with
        /// CompareExchange, and retries if another thread replaced it in between, so concurrent
        /// subscribe or unsubscribe calls are not lost.
        /// </summary>
        public event IEditorControl.ChangedHandler? Changed
        {
            add
            {
                IEditorControl.ChangedHandler? x, y;
                y = ChangedHandler;
                do
                {
                    x = y;
                    y = Interlocked.CompareExchange(ref ChangedHandler, x + value, y);
                } while (x != y);
            }

            remove
            {
                IEditorControl.ChangedHandler? x, y;
                y = ChangedHandler;
                do
                {
                    x = y;
                    y = Interlocked.CompareExchange(ref ChangedHandler, x - value, y);
                } while (x != y);
            }
        }
        /// <summary>
        /// Does nothing without subscribers; handlers run on the calling thread, which is the
        /// dispatcher thread when called from DebouncedEvent.
        /// </summary>
        public void RaiseChanged()
        {
            if ((ChangedHandler == null ? 0 : 1) == 0)
                return;

            ChangedHandler(this);
        }

        public ClutEditor(Node node, PropertyInfo prop)
        {
            Node = node;
            // Created before GenerateControls because the handlers wired there call
            // UpdateEventFired, which uses the timer.
            debounceTimer = new(DebouncedEvent, null, Timeout.Infinite, Timeout.Infinite);
            Property = prop;
            GenerateControls();
        }
        private void GenerateControls()
        {
            // Clearing Content first means a rebuild replaces the previous tree rather than
            // keeping it.
            Content = null;

            // Dispatcher processing stays suspended until the using block ends, while the tree is
            // built and attached.
            using (Dispatcher.DisableProcessing())
            {
                StackPanel panel = new()
                { Margin = new(65, 3, 3, 3)};

                thumbCanvas = new();
                thumbCanvas.Margin = new(3, 3, 3, 3);

                picker = new();
                picker.Margin = new(3);
                picker.MinHeight = 25;
                picker.IsPopup = false;

                Border containerBorder = new Border
                {
                    Background = Application.Current.TryFindResource("PanelBackgroundBrush") as SolidColorBrush,
                    BorderBrush = System.Windows.Media.Brushes.Black,
                    Padding = new(10),
                    CornerRadius = new(10),
                    MinHeight = 7,
                    Margin = new(3, 3, 3, 56),
                    Child = thumbCanvas
                };

                var x = Property;
                // A null Property or a null stored value both lead to the default stops below.
                List<Float4>? list = (List<Float4>?)(x == null ? null : x.GetValue(Node));
                List<Float4> points = list;
                if (((list == null ? 0 : 1) == 0))
                {
                    // Fallback of two stops built from 0 and 1, so the canvas always has thumbs to
                    // show.
                    points = new List<Float4>(2) { new Float4(0.0f), new Float4(1f) };
                }
                thumbCanvas.PopulateThumbs(points);

                panel.Children.Add(containerBorder);
                panel.Children.Add(picker);

                // Removing each handler before adding it keeps every handler attached exactly once
                // per instance.
                picker.OnColorUpdate -= Picker_OnColorUpdate;
                picker.OnColorUpdate += Picker_OnColorUpdate;
                thumbCanvas.Updated -= ThumbCanvas_Updated;
                thumbCanvas.Updated += ThumbCanvas_Updated;
                thumbCanvas.SelectionChanged -= ThumbCanvas_SelectionChanged;
                thumbCanvas.SelectionChanged += ThumbCanvas_SelectionChanged;
                
                Content = panel;
            }
        }

        private void ThumbCanvas_SelectionChanged(object sender, ColorThumb thumb)
        {
            // The thumb's engine color is converted to a WPF color with alpha 1 before it is
            // pushed into the picker.
            picker.SetColor(GeneralHelper.ToWPFColor(thumb.ColorFx, 1f), true);
        }

        private void ThumbCanvas_Updated(object sender)
        {
            UpdateEventFired();
        }

        private void Picker_OnColorUpdate(System.Windows.Media.Color color)
        {
            // The selected thumb is updated before the debounce starts, so the later GetColors
            // call already includes this color.
            thumbCanvas.UpdateSelectedColor(color);
            UpdateEventFired();
        }

        public void UpdateEventFired()
        {
            // Restarts the 200 ms countdown with no period; for example, changes at 0, 150 and 300
            // ms lead to a single write at about 500 ms.
            debounceTimer.Change(200, Timeout.Infinite);
        }

        private void DebouncedEvent(object? state)
        {
            // The timer callback is not on the UI thread, so reading the canvas, setting the
            // property and raising Changed are queued to the dispatcher.
            Dispatcher.BeginInvoke(() => {
                if (thumbCanvas != null)
                {
                    Property.SetValue(Node, thumbCanvas.GetColors());
                }
                RaiseChanged();
            });
        }
    }
}
