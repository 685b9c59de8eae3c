/*
 * Draws a thin progress bar directly in OnRender. In determinate mode it fills Value percent of
 * the width; in indeterminate mode it draws a segment that slides across the bar. Indeterminate
 * bars that are loaded and visible join a static Active set. One shared DispatcherTimer, created
 * on first need, invalidates every member of that set so OnRender can recompute the segment's
 * position from the time elapsed since a static start timestamp. Loaded, Unloaded,
 * IsVisibleChanged and IsIndeterminate changes all go through UpdateAnimation or StopAnimation,
 * and the timer stops once the set is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

public sealed class LightweightProgressBar : FrameworkElement
{
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(LightweightProgressBar),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(LightweightProgressBar),
            new FrameworkPropertyMetadata(Brushes.Orange, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(LightweightProgressBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(LightweightProgressBar),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIndeterminateChanged));

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(LightweightProgressBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Bars currently animating. It is static so one timer serves them all, and it is a HashSet so
    /// a repeated Add is ignored.
    /// </summary>
    private static readonly HashSet<LightweightProgressBar> Active = [];
    /// <summary>
    /// Shared time origin for every instance, so all indeterminate bars move in step no matter when
    /// each one started.
    /// </summary>
    private static readonly long StartTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Created lazily by EnsureTimer on the dispatcher of the first caller. It is stopped but kept
    /// when Active empties.
    /// </summary>
    private static DispatcherTimer? _timer;

    public Brush? Background
    {
        get => (Brush?)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool IsIndeterminate
    {
        get => (bool)GetValue(IsIndeterminateProperty);
        set => SetValue(IsIndeterminateProperty, value);
    }

    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    public LightweightProgressBar()
    {
        Height = 3;
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;

        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, such as inside a horizontal StackPanel, falls back to 100 so the
        // desired size stays finite. The desired height is always 3.
        var width = double.IsInfinity(availableSize.Width) ? 100 : availableSize.Width;
        return new Size(width, 3);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0)
            return;

        // The radius is capped at half the smaller side; a 200x3 bar with Radius 5 gets 1.5.
        var radius = Math.Clamp(Radius, 0, Math.Min(width, height) / 2);
        Draw(dc, Background, new Rect(0, 0, width, height), radius);

        if (Foreground is null)
            return;

        if (!IsIndeterminate)
        {
            if (double.IsNaN(Value))
                return;

            // Value is a percentage clamped to 0..100, so 45 on a 200-wide bar fills 90 px.
            var progress = Math.Clamp(Value, 0, 100) / 100;
            var progressWidth = width * progress;

            if (progressWidth > 0)
            {
                // The corner radius is also capped by half the fill width, so a narrow fill still
                // draws a valid rounded rectangle.
                Draw(dc, Foreground, new Rect(0, 0, progressWidth, height), Math.Min(radius, progressWidth / 2));
            }

            return;
        }

        var indicatorWidth = width * 0.30;
        var elapsedSeconds = Stopwatch.GetElapsedTime(StartTimestamp).TotalSeconds;
        var cycleSeconds = 1.4;
        var cycleProgress = elapsedSeconds % cycleSeconds / cycleSeconds;
        // The segment is 30% of the width and sweeps from fully off the left (x = -indicatorWidth)
        // to fully off the right every 1.4 s. For width 200 at 0.7 s into a cycle: 0.5 * 260 - 60
        // = 70.
        var x = (cycleProgress * (width + indicatorWidth)) - indicatorWidth;

        // Clips the segment to the bar; at x = -30 with width 200 this draws from 0 with visible
        // width 30.
        var visibleX = Math.Max(0, x);
        var visibleWidth = Math.Min(width, x + indicatorWidth) - visibleX;

        if (visibleWidth > 0)
        {
            Draw(dc, Foreground, new Rect(visibleX, 0, visibleWidth, height), Math.Min(radius, visibleWidth / 2));
        }
    }

    private static void Draw(DrawingContext dc, Brush? brush, Rect rect, double radius)
    {
        if (brush is null)
            return;

        if (radius <= 0)
        {
            dc.DrawRectangle(brush, null, rect);
        }
        else
        {
            dc.DrawRoundedRectangle(brush, null, rect, radius, radius);
        }
    }

    private static void OnIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((LightweightProgressBar)d).UpdateAnimation();
    }

    private void UpdateAnimation()
    {
        // If any of the three conditions fails, the bar leaves the set, which may stop the timer.
        if (!IsLoaded || !IsIndeterminate || !IsVisible)
        {
            StopAnimation();
            return;
        }

        // Add returns false for a bar already in the set, so repeated Loaded or visibility events
        // do not touch the timer.
        if (Active.Add(this))
        {
            EnsureTimer();
        }
    }

    private void StopAnimation()
    {
        Active.Remove(this);

        if (Active.Count == 0)
        {
            _timer?.Stop();
        }
    }

    private static void EnsureTimer()
    {
        // Ticks every 24 ms at Render priority.
        _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(24), DispatcherPriority.Render,
            (_, _) => Tick(), Dispatcher.CurrentDispatcher);

        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    private static void Tick()
    {
        // Only invalidates; OnRender derives the position from the clock, so late ticks do not
        // make the animation drift.
        foreach (var progressBar in Active)
        {
            progressBar.InvalidateVisual();
        }
    }
}
