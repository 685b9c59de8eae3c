/*
 * Provides an attached IsEnabled property that keeps a FrameworkElement square by setting both
 * Width and Height to the floor of its smaller actual dimension. Enabling subscribes to
 * SizeChanged, turns on pixel snapping and layout rounding, and applies the size once. Disabling
 * only unsubscribes, leaving the last size and the rounding settings in place. A private
 * IsUpdating flag stored on each element makes Apply skip calls that arrive while it is writing
 * the size.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;

namespace DalsaTec.Gaea.Behaviors
{
    public static class SquareBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(SquareBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// The guard is stored per element rather than in a static field, so separate squared
        /// elements never block each other.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached(
                "IsUpdating",
                typeof(bool),
                typeof(SquareBehavior),
                new PropertyMetadata(false));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);
        private static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe)
                return;

            if ((bool)e.NewValue)
            {
                fe.SizeChanged += OnSizeChanged;
                fe.SnapsToDevicePixels = true;
                fe.UseLayoutRounding = true;

                Apply(fe); // первый раз
            }
            else
            {
                fe.SizeChanged -= OnSizeChanged;
            }
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement fe)
                Apply(fe);
        }

        private static void Apply(FrameworkElement fe)
        {
            if (GetIsUpdating(fe))
                return;

            // For example, an actual size of 120.7 by 80.4 gives 80, so the element becomes 80 by
            // 80.
            var size = System.Math.Floor(System.Math.Min(fe.ActualWidth, fe.ActualHeight));

            // Before the first layout the actual size is 0, so nothing is written until a later
            // SizeChanged.
            if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size))
                return;

            try
            {
                SetIsUpdating(fe, true);

                // The 0.5 tolerance skips writes that would change nothing; an unset Width is NaN,
                // so a NaN Width is always replaced.
                if (double.IsNaN(fe.Width) || System.Math.Abs(fe.Width - size) > 0.5)
                    fe.Width = size;

                if (double.IsNaN(fe.Height) || System.Math.Abs(fe.Height - size) > 0.5)
                    fe.Height = size;

            }
            finally
            {
                // The flag is cleared in finally so that a throwing setter cannot leave the
                // element skipped for good.
                SetIsUpdating(fe, false);
            }
        }
    }
}
