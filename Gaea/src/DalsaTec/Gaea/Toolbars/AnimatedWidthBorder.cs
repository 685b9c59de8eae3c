using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Toolbars;

/// <summary>
/// Animates width transitions only after a target width has remained stable for the
/// configured debounce duration.
/// </summary>
public class AnimatedWidthBorder : Border
{
    /// <summary>
    /// Identifies the AnimationDuration dependency property.
    /// </summary>
    public static readonly DependencyProperty AnimationDurationProperty = DependencyProperty.Register(
        nameof(AnimationDuration),
        typeof(Duration),
        typeof(AnimatedWidthBorder),
        new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(160))));

    /// <summary>
    /// Identifies the DebounceDuration dependency property.
    /// </summary>
    public static readonly DependencyProperty DebounceDurationProperty = DependencyProperty.Register(
        nameof(DebounceDuration),
        typeof(TimeSpan),
        typeof(AnimatedWidthBorder),
        new PropertyMetadata(TimeSpan.FromMilliseconds(30), OnDebounceDurationChanged));

    /// <summary>
    /// Identifies the EasingFunction dependency property.
    /// </summary>
    public static readonly DependencyProperty EasingFunctionProperty = DependencyProperty.Register(
        nameof(EasingFunction),
        typeof(IEasingFunction),
        typeof(AnimatedWidthBorder),
        new PropertyMetadata(new CubicEase { EasingMode = EasingMode.EaseOut }));

    private readonly DispatcherTimer _debounceTimer;
    private bool _suppress;
    private bool _loaded;
    private double _lastNaturalWidth = double.NaN;
    private double _pendingNaturalWidth = double.NaN;
    private double _heldWidth = double.NaN;

    /// <summary>
    /// Initializes a new instance of the <see cref="AnimatedWidthBorder"/> class.
    /// </summary>
    public AnimatedWidthBorder()
    {
        // Uses this element's Dispatcher at Render priority. The interval is the default
        // DebounceDuration, because no local value exists yet. This constructor overload starts
        // the timer at once, but the first tick finds nothing pending and only stops it.
        _debounceTimer = new DispatcherTimer(DebounceDuration, DispatcherPriority.Render, OnDebounceElapsed, Dispatcher);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Gets or sets the duration used when animating to a new natural width.
    /// </summary>
    public Duration AnimationDuration
    {
        get => (Duration)GetValue(AnimationDurationProperty);
        set => SetValue(AnimationDurationProperty, value);
    }

    /// <summary>
    /// Gets or sets how long a new natural width must remain stable before animation starts.
    /// </summary>
    public TimeSpan DebounceDuration
    {
        get => (TimeSpan)GetValue(DebounceDurationProperty);
        set => SetValue(DebounceDurationProperty, value);
    }

    /// <summary>
    /// Gets or sets the easing function used for width animations.
    /// </summary>
    public IEasingFunction EasingFunction
    {
        get => (IEasingFunction)GetValue(EasingFunctionProperty);
        set => SetValue(EasingFunctionProperty, value);
    }

    /// <summary>
    /// Measures the border and holds the old animated width while the measured width is still changing.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        // During an animation the animated Width must drive measurement, so change detection is
        // skipped. Before Loaded, no baseline exists yet.
        if (_suppress || !_loaded)
        {
            return base.MeasureOverride(constraint);
        }

        // Measure natural width (remove any active width animation) to detect layout changes.
        var prevWidth = Width;
        // The animation and the local Width must both be removed so that the base measure reports
        // the content's natural width rather than the held width. prevWidth is put back afterwards
        // on every non-change path.
        BeginAnimation(WidthProperty, null);
        ClearValue(WidthProperty);

        // A set Width has already clamped the incoming constraint, so measure against MaxWidth instead.
        var naturalConstraint = double.IsNaN(prevWidth) ? constraint : new Size(MaxWidth, constraint.Height);
        var naturalSize = base.MeasureOverride(naturalConstraint);
        var naturalWidth = naturalSize.Width;

        // A zero natural width, such as collapsed content, is neither recorded as a change nor
        // used as a baseline.
        if (naturalWidth <= 0)
        {
            RestoreWidth(prevWidth);
            return naturalSize;
        }

        if (double.IsNaN(_lastNaturalWidth))
        {
            // First measure — record baseline, no animation.
            _lastNaturalWidth = naturalWidth;
            _heldWidth = ActualWidth > 0 ? ActualWidth : naturalWidth;
            RestoreWidth(prevWidth);
            return naturalSize;
        }

        // The 0.5 px tolerance ignores sub-pixel jitter between layout passes.
        if (Math.Abs(naturalWidth - _lastNaturalWidth) > 0.5)
        {
            // The measured width changed; hold the current rendered width until it is stable.
            if (double.IsNaN(_heldWidth) || _heldWidth <= 0)
            {
                _heldWidth = ActualWidth > 0 ? ActualWidth : _lastNaturalWidth;
            }

            _lastNaturalWidth = naturalWidth;
            _pendingNaturalWidth = naturalWidth;
            // Restarting resets the debounce window. With a 30 ms debounce and changes arriving
            // every 20 ms, no animation starts until the changes stop.
            _debounceTimer.Stop();
            _debounceTimer.Start();

            // Hold the current width during the debounce window.
            Width = _heldWidth;
            // The desired width is clamped to a finite constraint, so the held width never asks
            // for more space than offered.
            return new Size(ConstrainWidth(_heldWidth, constraint.Width), naturalSize.Height);
        }

        _lastNaturalWidth = naturalWidth;

        // A pending target means the timer has not fired yet, so the held width wins even if this
        // pass already equals the target.
        if (!double.IsNaN(_pendingNaturalWidth))
        {
            // While stabilizing, keep the old width even if an intermediate measure pass
            // temporarily reports the target width.
            Width = _heldWidth;
            return new Size(ConstrainWidth(_heldWidth, constraint.Width), naturalSize.Height);
        }

        // Stable width — restore whatever width was active before (may be animation-driven).
        RestoreWidth(prevWidth);
        return naturalSize;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        _lastNaturalWidth = DesiredSize.Width;
        _heldWidth = ActualWidth > 0 ? ActualWidth : DesiredSize.Width;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _loaded = false;
        _suppress = false;
        _debounceTimer.Stop();
        _pendingNaturalWidth = double.NaN;
        _lastNaturalWidth = double.NaN;
        _heldWidth = double.NaN;
        BeginAnimation(WidthProperty, null);
        ClearValue(WidthProperty);
    }

    private void OnDebounceElapsed(object? sender, EventArgs e)
    {
        _debounceTimer.Stop();
        if (!_loaded || double.IsNaN(_pendingNaturalWidth))
        {
            return;
        }

        var target = _pendingNaturalWidth;
        _pendingNaturalWidth = double.NaN;
        // Falls back to the held width when the element has not been arranged yet. Failing that,
        // the target itself is used, which turns the step into a plain finish with no animation.
        var current = ActualWidth > 0 ? ActualWidth : _heldWidth;
        if (double.IsNaN(current) || current <= 0)
        {
            current = target;
        }

        // A difference within 0.5 px is not worth animating, so the width snaps directly to the
        // target.
        if (Math.Abs(target - current) <= 0.5)
        {
            FinishAnimation(target);
            return;
        }

        StartAnimation(current, target);
    }

    private void StartAnimation(double from, double to)
    {
        // Set before Width changes so that the measure passes triggered by the animation do not
        // restart the debounce.
        _suppress = true;
        _heldWidth = from;
        BeginAnimation(WidthProperty, null);
        Width = from;

        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = AnimationDuration,
            EasingFunction = EasingFunction,
            FillBehavior = FillBehavior.Stop,
        };
        // Width returns the animated value here, so _heldWidth follows the current frame.
        anim.CurrentTimeInvalidated += (_, _) =>
        {
            var w = Width;
            if (!double.IsNaN(w))
            {
                _heldWidth = w;
            }
        };
        anim.Completed += (_, _) => FinishAnimation(to);
        BeginAnimation(WidthProperty, anim);
    }

    private void FinishAnimation(double target)
    {
        BeginAnimation(WidthProperty, null);
        ClearValue(WidthProperty);
        _heldWidth = target;
        // Matching the baseline to the target stops the next measure from seeing this width as a
        // new change.
        _lastNaturalWidth = target;
        _suppress = false;
        // Forces a fresh measure now that the Width is cleared, so natural sizing takes effect.
        InvalidateMeasure();
    }

    private void RestoreWidth(double width)
    {
        if (!double.IsNaN(width))
        {
            Width = width;
        }
    }

    private static double ConstrainWidth(double width, double constraintWidth)
    {
        // With an infinite constraint, only negative widths are clamped.
        if (double.IsInfinity(constraintWidth))
        {
            return Math.Max(0, width);
        }

        return Math.Max(0, Math.Min(width, constraintWidth));
    }

    private static void OnDebounceDurationChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var border = (AnimatedWidthBorder)dependencyObject;
        // Guards against a change arriving before the constructor has created the timer.
        if (border._debounceTimer != null)
        {
            border._debounceTimer.Interval = (TimeSpan)e.NewValue;
        }
    }
}
