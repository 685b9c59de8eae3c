/*
 * Sorts a FrameworkElement's width into the read-only attached State: Lot below LotMaxWidth,
 * Little below the effective Little threshold, and None otherwise. Setting Enabled to true
 * subscribes static size, load and unload handlers, and each of them ends in UpdateState.
 * Threshold changes recompute State only while Enabled is true. Between Unloaded and the next
 * Loaded, size changes are not tracked.
 */
using System;
using System.Windows;

namespace DalsaTec.Gaea.UI;

public static class ShrunkenMonitor
{
    /// <summary>
    /// WPF runs the changed callback only when the value really changes, so setting true twice
    /// doesn't subscribe twice; setting false unsubscribes but leaves the last State as it is.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(ShrunkenMonitor),
            new PropertyMetadata(false, OnEnabledChanged));

    public static readonly DependencyProperty LotMaxWidthProperty =
        DependencyProperty.RegisterAttached(
            "LotMaxWidth",
            typeof(double),
            typeof(ShrunkenMonitor),
            new PropertyMetadata(250d, OnThresholdChanged));

    /// <summary>
    /// Takes effect only when above LotMaxWidth, so with both defaults Little never occurs.
    /// </summary>
    public static readonly DependencyProperty LittleMaxWidthProperty =
        DependencyProperty.RegisterAttached(
            "LittleMaxWidth",
            typeof(double),
            typeof(ShrunkenMonitor),
            new PropertyMetadata(200d, OnThresholdChanged));

    /// <summary>
    /// The key is private, so only UpdateState can write State; callers read it through
    /// StateProperty or GetState.
    /// </summary>
    private static readonly DependencyPropertyKey StatePropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "State",
            typeof(Shrunken),
            typeof(ShrunkenMonitor),
            new PropertyMetadata(Shrunken.None));

    public static readonly DependencyProperty StateProperty = StatePropertyKey.DependencyProperty;

    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);

    public static void SetLotMaxWidth(DependencyObject obj, double value) => obj.SetValue(LotMaxWidthProperty, value);

    public static double GetLotMaxWidth(DependencyObject obj) => (double)obj.GetValue(LotMaxWidthProperty);

    public static void SetLittleMaxWidth(DependencyObject obj, double value) => obj.SetValue(LittleMaxWidthProperty, value);

    public static double GetLittleMaxWidth(DependencyObject obj) => (double)obj.GetValue(LittleMaxWidthProperty);

    public static Shrunken GetState(DependencyObject obj) => (Shrunken)obj.GetValue(StateProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement fe)
        {
            if (e.NewValue is true)
            {
                fe.SizeChanged += Fe_SizeChanged;
                fe.Loaded += Fe_Loaded;
                fe.Unloaded += Fe_Unloaded;

                // Before layout ActualWidth is 0, so this call returns early and Loaded fills
                // State in later.
                UpdateState(fe);
            }
            else
            {
                fe.SizeChanged -= Fe_SizeChanged;
                fe.Loaded -= Fe_Loaded;
                fe.Unloaded -= Fe_Unloaded;
            }
        }
    }

    private static void Fe_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            // Removing before adding keeps a single SizeChanged subscription, since Enabled
            // already added one and Loaded can fire again after each Unloaded.
            fe.SizeChanged -= Fe_SizeChanged;
            fe.SizeChanged += Fe_SizeChanged;
            UpdateState(fe);
        }
    }

    private static void Fe_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe)
        {
            // prevent memeory leaks by removing the size handler; Loaded attaches it again.
            fe.SizeChanged -= Fe_SizeChanged;
        }
    }

    private static void Fe_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is FrameworkElement fe)
            UpdateState(fe, e.NewSize.Width);
    }

    private static void OnThresholdChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On a disabled element, threshold edits leave State untouched.
        if (d is FrameworkElement fe && GetEnabled(fe))
            UpdateState(fe);
    }

    private static void UpdateState(FrameworkElement fe, double? widthOverride = null)
    {
        var actualWidth = widthOverride ?? fe.ActualWidth;

        // A zero width, as before the first layout, keeps the previous State instead of reporting
        // Lot.
        if (actualWidth <= 0)
            return;

        var lotThreshold = GetLotMaxWidth(fe);
        // The Little threshold is never below the Lot threshold. With the defaults 250 and 200, a
        // width of 240 gives Lot and 260 gives Neither.
        var littleThreshold = Math.Max(GetLittleMaxWidth(fe), lotThreshold);

        Shrunken newState;

        // Comparisons are strict, so a width equal to a threshold falls into the wider band; with
        // LotMaxWidth 200 and LittleMaxWidth 300, widths 150, 200 and 300 give Lot, Little and
        // None.
        if (actualWidth < lotThreshold)
            newState = Shrunken.Lot;
        else if (actualWidth < littleThreshold)
            newState = Shrunken.Little;
        else
            newState = Shrunken.None;

        fe.SetValue(StatePropertyKey, newState);
    }
}
