/*
 * While enabled, forces a FrameworkElement into a square whose side is the floor of the smaller of
 * its actual width and height, reapplied on every SizeChanged. A private attached IsUpdating flag
 * is set around the writes, so Apply returns at once if it is entered again for the same element
 * during them. Disabling unhooks the handler but leaves the last written Width, Height and
 * rounding settings in place.
 */
using System;
using System.Windows;

namespace DalsaTec.Gaea.Controls
{

    // ReSharper disable InconsistentNaming
    public static class SquareBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
    DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(SquareBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached(
                "IsUpdating",
                typeof(bool),
                typeof(SquareBehavior),
                new PropertyMetadata(false));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject obj, bool value)
        {
            obj.SetValue(IsUpdatingProperty, value);
        }

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement fe)
                return;

            if ((bool)e.NewValue)
            {
                fe.SizeChanged += OnSizeChanged;
                // Layout rounding and device-pixel snapping work with the floored size so that
                // edges land on whole pixels.
                fe.UseLayoutRounding = true;
                fe.SnapsToDevicePixels = true;
                Apply(fe);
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

            // Example: an ActualWidth of 120.7 and an ActualHeight of 80.4 give 80 for both sides.
            // Before the first layout both are 0, so nothing is written.
            double size = Math.Floor(Math.Min(fe.ActualWidth, fe.ActualHeight));
            if (size <= 0 || double.IsNaN(size) || double.IsInfinity(size))
                return;

            try
            {
                SetIsUpdating(fe, true);

                // The tolerance avoids rewriting an equal size, which would trigger more layout
                // passes; an unset (NaN) Width or Height is always written.
                if (double.IsNaN(fe.Width) || Math.Abs(fe.Width - size) > 0.01)
                    fe.Width = size;

                if (double.IsNaN(fe.Height) || Math.Abs(fe.Height - size) > 0.01)
                    fe.Height = size;
            }
            finally
            {
                // Clearing the flag in finally stops it staying set if a write throws, which would
                // turn Apply into a no-op for that element.
                SetIsUpdating(fe, false);
            }
        }
    }

}
