/*
 * Sorts an element's actual width into a Shrunken level and stores it in HasShrunk. Enabling hooks
 * SizeChanged and classifies at once. Each resize classifies again, and disabling unhooks the
 * handler and resets the level to None. The two thresholds are read only during classification, so
 * a change to them takes effect at the next resize.
 */
using System.Windows;

namespace DalsaTec.Gaea.Controls
{
    public static class ShrinkBehavior
    {
        public static readonly DependencyProperty HasShrunkProperty =
            DependencyProperty.RegisterAttached("HasShrunk", typeof(Shrunken), typeof(ShrinkBehavior), new FrameworkPropertyMetadata(Shrunken.None));

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ShrinkBehavior), new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Below this width, but not below LotWidth, the level is Little.
        /// </summary>
        public static readonly DependencyProperty LittleWidthProperty =
            DependencyProperty.RegisterAttached("LittleWidth", typeof(double), typeof(ShrinkBehavior), new PropertyMetadata(300.0));

        /// <summary>
        /// Below this width the level is Lot, whatever LittleWidth is.
        /// </summary>
        public static readonly DependencyProperty LotWidthProperty =
            DependencyProperty.RegisterAttached("LotWidth", typeof(double), typeof(ShrinkBehavior), new PropertyMetadata(200.0));

        public static Shrunken GetHasShrunk(DependencyObject obj) => (Shrunken)obj.GetValue(HasShrunkProperty);
        public static void SetHasShrunk(DependencyObject obj, Shrunken value) => obj.SetValue(HasShrunkProperty, value);

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        public static double GetLittleWidth(DependencyObject obj) => (double)obj.GetValue(LittleWidthProperty);
        public static void SetLittleWidth(DependencyObject obj, double value) => obj.SetValue(LittleWidthProperty, value);

        public static double GetLotWidth(DependencyObject obj) => (double)obj.GetValue(LotWidthProperty);
        public static void SetLotWidth(DependencyObject obj, double value) => obj.SetValue(LotWidthProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FrameworkElement fe)
            {
                // Before the first layout ActualWidth is 0, so this immediate update reports Lot
                // until the first SizeChanged.
                if ((bool)e.NewValue)
                {
                    fe.SizeChanged += OnSizeChanged;
                    Update(fe);
                }
                else
                {
                    fe.SizeChanged -= OnSizeChanged;
                    SetHasShrunk(fe, Shrunken.None);
                }
            }
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is FrameworkElement fe) Update(fe);
        }

        private static void Update(FrameworkElement element)
        {
            double width = element.ActualWidth;
            double littleWidth = GetLittleWidth(element);
            double lotWidth = GetLotWidth(element);

            Shrunken currentState;
            // Comparisons are strict, with Lot checked first. With the defaults of 300 and 200, a
            // width of 150 gives Lot, 200 gives Little, 250 gives Little, and 300 gives None. If
            // LotWidth is not below LittleWidth, Little is never chosen.
            if (width < lotWidth)
                currentState = Shrunken.Lot;
            else if (width < littleWidth)
                currentState = Shrunken.Little;
            else
                currentState = Shrunken.None;

            SetHasShrunk(element, currentState);
        }
    }


}
