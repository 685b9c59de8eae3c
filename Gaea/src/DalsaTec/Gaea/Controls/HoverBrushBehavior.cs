/*
 * Swaps the outline brush of a Border, Shape or Control for the attached HoverBrush while the
 * mouse is over it, and restores the saved brush when the mouse leaves. Setting a non-null brush
 * hooks MouseEnter, MouseLeave and Unloaded and adds a State entry to a static dictionary keyed by
 * element. Enter saves the current brush into that State, and Leave writes it back. Unloaded
 * unhooks the handlers, restores the brush and drops the entry, then hooks Loaded once so a
 * reloaded element is hooked again. The dictionary holds each element until its entry is removed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.Controls
{
    public static class HoverBrushBehavior
    {
        private sealed class State
        {
            public Brush OriginalBrush { get; set; }
            public bool IsHovered { get; set; }
        }

        private static readonly Dictionary<DependencyObject, State> _states =
            new Dictionary<DependencyObject, State>();

        public static readonly DependencyProperty HoverBrushProperty =
            DependencyProperty.RegisterAttached(
                "HoverBrush",
                typeof(SolidColorBrush),
                typeof(HoverBrushBehavior),
                new PropertyMetadata(null, OnHoverBrushChanged));

        public static void SetHoverBrush(DependencyObject element, SolidColorBrush value)
        {
            element.SetValue(HoverBrushProperty, value);
        }

        public static SolidColorBrush GetHoverBrush(DependencyObject element)
        {
            return (SolidColorBrush)element.GetValue(HoverBrushProperty);
        }

        private static void OnHoverBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement fe))
                return;

            // Changing from one non-null brush to another unhooks and then rehooks, so each
            // handler stays attached once. The existing State, including a hover in progress, is
            // kept.
            if (e.OldValue != null)
            {
                fe.MouseEnter -= OnMouseEnter;
                fe.MouseLeave -= OnMouseLeave;
                fe.Unloaded -= OnUnloaded;
                fe.Loaded -= OnLoaded;
                // Only clearing the brush removes the State entry.
                if (e.NewValue == null)
                    _states.Remove(d);
            }

            if (e.NewValue != null)
            {
                fe.MouseEnter += OnMouseEnter;
                fe.MouseLeave += OnMouseLeave;
                fe.Unloaded += OnUnloaded;
                if (!_states.ContainsKey(d))
                    _states[d] = new State();
            }
        }

        private static void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!(sender is DependencyObject d))
                return;

            // The brush is read on every Enter, so a changed HoverBrush shows on the next hover.
            var hoverBrush = HoverBrushBehavior.GetHoverBrush(d);
            if (hoverBrush == null)
                return;

            if (!_states.TryGetValue(d, out var state))
            {
                state = new State();
                _states[d] = state;
            }

            if (state.IsHovered)
                return; // protect against double Enter / reentrancy

            // The outline is captured on every Enter rather than once, so changes made to it
            // between hovers survive the restore on Leave.
            state.OriginalBrush = GetCurrentBrush(d);
            state.IsHovered = true;

            SetCurrentBrush(d, hoverBrush);
        }

        private static void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!(sender is DependencyObject d))
                return;

            if (!_states.TryGetValue(d, out var state))
                return;

            if (!state.IsHovered)
                return; // protect against double Leave

            SetCurrentBrush(d, state.OriginalBrush);
            state.IsHovered = false;
        }

        /// <summary>
        /// Unloaded drops the handlers and restores a brush swapped in while hovered; they are
        /// hooked again when the element is loaded again.
        /// </summary>
        private static void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe))
                return;

            fe.MouseEnter -= OnMouseEnter;
            fe.MouseLeave -= OnMouseLeave;
            fe.Unloaded -= OnUnloaded;
            fe.Loaded -= OnLoaded;
            // Removing before adding keeps at most one Loaded handler when Unloaded fires
            // repeatedly.
            fe.Loaded += OnLoaded;

            if (_states.TryGetValue(fe, out var state) && state.IsHovered)
                SetCurrentBrush(fe, state.OriginalBrush);
            _states.Remove(fe);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe))
                return;

            // Loaded is handled only once. If the brush was cleared while the element was
            // unloaded, the element stays unhooked.
            fe.Loaded -= OnLoaded;
            if (GetHoverBrush(fe) == null)
                return;
            // Remove-then-add prevents a double subscription if the element is already hooked.
            fe.MouseEnter -= OnMouseEnter;
            fe.MouseLeave -= OnMouseLeave;
            fe.Unloaded -= OnUnloaded;
            fe.MouseEnter += OnMouseEnter;
            fe.MouseLeave += OnMouseLeave;
            fe.Unloaded += OnUnloaded;
            _states[fe] = new State();
        }

        /// <summary>
        /// Border, Shape and Control are separate branches of the element tree, so at most one case
        /// matches. Any other type reads null and is left unchanged on write, so its hover state is
        /// tracked with no visible effect.
        /// </summary>
        private static Brush GetCurrentBrush(DependencyObject d)
        {
            switch (d)
            {
                case Border border:
                    return border.BorderBrush;

                case Shape shape:
                    return shape.Stroke;

                case Control control:
                    return control.BorderBrush;

                default:
                    return null;
            }
        }

        private static void SetCurrentBrush(DependencyObject d, Brush brush)
        {
            switch (d)
            {
                case Border border:
                    border.BorderBrush = brush;
                    break;

                case Shape shape:
                    shape.Stroke = brush;
                    break;

                case Control control:
                    control.BorderBrush = brush;
                    break;
            }
        }
    }
}
