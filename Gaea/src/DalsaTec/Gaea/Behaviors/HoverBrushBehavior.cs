/*
 * Swaps an element's brush for a hover brush while the mouse is over it, and restores the saved
 * brush when the mouse leaves. Setting the HoverBrush attached property on a FrameworkElement
 * subscribes the mouse and Unloaded handlers and creates a per-element State in a static
 * dictionary. The swapped brush is a Border's background, a Shape's fill or a Control's
 * foreground. On unload the original brush is put back, the state and handlers are dropped, and a
 * Loaded handler resubscribes if the property is still set.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.Behaviors
{
	public static class HoverBrushBehavior
	{
		// Dependency Property
		public static readonly DependencyProperty HoverBrushProperty =
			DependencyProperty.RegisterAttached(
				"HoverBrush",
				typeof(SolidColorBrush),
				typeof(HoverBrushBehavior),
				new PropertyMetadata(null, OnHoverBrushChanged)
			);

		public static void SetHoverBrush(DependencyObject element, SolidColorBrush value)
			=> element.SetValue(HoverBrushProperty, value);

		public static SolidColorBrush GetHoverBrush(DependencyObject element)
			=> (SolidColorBrush)element.GetValue(HoverBrushProperty);

		// Handle property changes
		private static void OnHoverBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Other element types are ignored, because the Loaded and Unloaded handling needs a
			// FrameworkElement.
			if (d is not FrameworkElement element)
				return;

			// Handlers are unsubscribed before they are subscribed again, so changing one brush to
			// another leaves exactly one subscription of each handler, and the State survives the
			// change.
			if (e.OldValue != null)
			{
				// Unsubscribe
				element.MouseEnter            -= OnMouseEnter;
				element.MouseLeave            -= OnMouseLeave;
				element.Unloaded              -= OnUnloaded;
				element.Loaded                -= OnLoaded;
				if (e.NewValue == null)
					_states.Remove(d);
			}

			if (e.NewValue != null)
			{
				// Subscribe
				element.MouseEnter            += OnMouseEnter;
				element.MouseLeave            += OnMouseLeave;
				element.Unloaded              += OnUnloaded;
				if (!_states.ContainsKey(d))
					_states[d] = new State();
			}
		}

		// Handlers
		private static void OnMouseEnter(object sender, MouseEventArgs e)
		{
			if (sender is not DependencyObject element) return;
			// The type pattern also rejects a null brush.
			if (GetHoverBrush(element) is not SolidColorBrush hoverBrush) return;
			if (!_states.TryGetValue(element, out var state))
			{
				state = new State();
				_states[element] = state;
			}

			// Without this guard, a repeated enter would save the hover brush as the original and
			// never restore the real one.
			if (state.IsHovered) return;

			state.OriginalBrush = GetCurrentBrush(element);
			SetCurrentBrush(element, hoverBrush);
			state.IsHovered = true;
		}

		private static void OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (sender is not DependencyObject element) return;
			if (!_states.TryGetValue(element, out var state)) return;
			if (!state.IsHovered) return;

			SetCurrentBrush(element, state.OriginalBrush);
			state.IsHovered = false;
		}

		private static void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement element) return;

			element.MouseEnter -= OnMouseEnter;
			element.MouseLeave -= OnMouseLeave;
			element.Unloaded -= OnUnloaded;
			element.Loaded -= OnLoaded;
			// Removing Loaded first keeps repeated unloads from stacking several Loaded handlers.
			element.Loaded += OnLoaded;
			if (_states.TryGetValue(element, out var state) && state.IsHovered)
				SetCurrentBrush(element, state.OriginalBrush);
			// Removing the entry lets the static dictionary release the element; hover resumes
			// when the element is loaded again.
			_states.Remove(element);
		}

		private static void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement element) return;

			element.Loaded -= OnLoaded;
			if (GetHoverBrush(element) == null) return;
			element.MouseEnter -= OnMouseEnter;
			element.MouseLeave -= OnMouseLeave;
			element.Unloaded -= OnUnloaded;
			element.MouseEnter += OnMouseEnter;
			element.MouseLeave += OnMouseLeave;
			element.Unloaded += OnUnloaded;
			// A fresh State means the element starts unhovered after it is reloaded.
			_states[element] = new State();
		}

		// Helpers
		private static Brush GetCurrentBrush(DependencyObject d)
		{
			// Other element types have no brush to save, and SetCurrentBrush does nothing for
			// them, so hovering has no visible effect.
			return d switch
			{
				Border b   => b.Background,
				Shape s    => s.Fill,
				Control c  => c.Foreground,
				_          => null
			};
		}

		private static void SetCurrentBrush(DependencyObject d, Brush brush)
		{
			switch (d)
			{
				case Border b:
					b.Background = brush;
					break;
				case Shape s:
					s.Fill = brush;
					break;
				case Control c:
					c.Foreground = brush;
					break;
			}
		}

		// State tracking
		private sealed class State
		{
			public Brush OriginalBrush { get; set; }
			public bool IsHovered { get; set; }
		}

		/// <summary>
		/// Keyed by element reference, so each entry holds its element until the property is
		/// cleared or the element is unloaded.
		/// </summary>
		private static readonly Dictionary<DependencyObject, State> _states = new();
	}
}
