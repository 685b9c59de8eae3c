/*
 * Declares an attached Brush property that defaults to null and has no change callback, so it only
 * stores a brush per element for other code or styles to read.
 */
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Behaviors
{
	public static class HoverBrush
	{
		public static readonly DependencyProperty BrushProperty =
			DependencyProperty.RegisterAttached(
				"Brush",
				typeof(Brush),
				typeof(HoverBrush)
			);

		public static void SetBrush(DependencyObject element, Brush value)
			=> element.SetValue(BrushProperty, value);

		public static Brush GetBrush(DependencyObject element)
			=> (Brush)element.GetValue(BrushProperty);
	}
}
