/*
 * Lets the user pick a color from anywhere on the desktop. ShowPickerAsync captures one desktop
 * snapshot, covers each monitor with a topmost overlay showing that frozen image, and returns a
 * task. While the picker is open, a timer, mouse moves and arrow keys read the snapshot under the
 * cursor and move a small preview of the swatch and its hex and RGB values. A left-button release,
 * Return or Space completes with the sampled color. A right-button release, Escape, a closed
 * overlay or token cancellation completes with null. Complete tears everything down and sets the
 * result once, and each instance can be shown only once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

internal sealed class ScreenColorPickerWindow
{
    private readonly Window? _owner;
    private readonly DispatcherTimer _sampleTimer;
    private readonly ScreenColorPreviewWindow _preview;
    private readonly List<ScreenOverlayWindow> _overlays = [];
    /// <summary>
    /// Continuations of the returned task are queued rather than run inline inside TrySetResult at
    /// the end of Complete.
    /// </summary>
    private readonly TaskCompletionSource<Color?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays a default registration when the token cannot be canceled, and disposing that default
    /// does nothing.
    /// </summary>
    private CancellationTokenRegistration _cancellationRegistration;
    private DesktopSnapshot? _snapshot;
    private IReadOnlyList<DesktopMonitor> _monitors = [];
    private Color _currentColor;
    /// <summary>
    /// False until the first successful sample. A left-button release before then cancels instead
    /// of completing.
    /// </summary>
    private bool _hasCurrentColor;
    /// <summary>
    /// Set once by Complete. After that, UpdateSample, Complete and OnOverlayClosed all return
    /// without acting.
    /// </summary>
    private bool _completed;
    private bool _shown;

    public ScreenColorPickerWindow(Window? owner)
    {
        _owner = owner;
        var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
        // A 16 ms interval resamples about 60 times per second, so the preview follows the cursor
        // even without mouse events.
        _sampleTimer = new DispatcherTimer(DispatcherPriority.Render, dispatcher) { Interval = TimeSpan.FromMilliseconds(16) };
        _sampleTimer.Tick += OnSampleTimerTick;
        _preview = new ScreenColorPreviewWindow();
    }

    public Task<Color?> ShowPickerAsync(CancellationToken cancellationToken)
    {
        if (_shown)
        {
            throw new InvalidOperationException("This picker session has already been shown.");
        }

        _shown = true;
        // Runs after _shown is set, so an already-canceled token still uses up this instance.
        cancellationToken.ThrowIfCancellationRequested();

        // The snapshot is taken before any overlay is shown, so the overlays never appear in it.
        // All later sampling reads this frozen image, not the live screen.
        _snapshot = NativeScreenSampler.CaptureDesktop();
        _monitors = NativeScreenSampler.GetMonitors();

        if (_monitors.Count == 0)
        {
            throw new InvalidOperationException("No desktop monitors were found.");
        }

        if (cancellationToken.CanBeCanceled)
        {
            // The callback can run on any thread, so Cancel is queued onto the dispatcher. It is
            // skipped once the dispatcher has begun shutting down.
            _cancellationRegistration = cancellationToken.Register(() =>
            {
                var dispatcher = _owner?.Dispatcher ?? Application.Current.Dispatcher;
                if (!dispatcher.HasShutdownStarted)
                {
                    dispatcher.BeginInvoke((Action)Cancel);
                }
            });
        }

        // Every overlay is built and subscribed before any is shown. Each one shows the part of
        // the snapshot cut for its own monitor.
        foreach (var monitor in _monitors)
        {
            var overlay = new ScreenOverlayWindow(monitor, _snapshot.CreateMonitorImage(monitor));
            overlay.MouseMoved += OnOverlayMouseMoved;
            overlay.LeftButtonDown += OnOverlayLeftButtonDown;
            overlay.LeftButtonUp += OnOverlayLeftButtonUp;
            overlay.RightButtonDown += OnOverlayRightButtonDown;
            overlay.RightButtonUp += OnOverlayRightButtonUp;
            overlay.KeyPressed += OnOverlayKeyPressed;
            overlay.Closed += OnOverlayClosed;

            if (_owner is not null)
            {
                overlay.Owner = _owner;
            }

            _overlays.Add(overlay);
        }

        foreach (var overlay in _overlays)
        {
            overlay.Show();
        }

        _preview.Show();
        // Picks the overlay under the cursor to take focus so its key events arrive.
        ActivateCurrentOverlay();
        // Takes a first sample at once so the preview has a color before the first tick or mouse
        // move.
        UpdateSample();
        _sampleTimer.Start();

        return _completion.Task;
    }

    private void ActivateCurrentOverlay()
    {
        // Falls back to the first overlay when the cursor position cannot be read or lies on no
        // monitor. The list is non-empty, because ShowPickerAsync rejects zero monitors.
        if (!NativeScreenSampler.TryGetCursorPosition(out var x, out var y))
        {
            _overlays[0].Activate();
            _overlays[0].Focus();
            return;
        }

        foreach (var overlay in _overlays)
        {
            if (overlay.Monitor.Contains(x, y))
            {
                overlay.Activate();
                overlay.Focus();
                // Explicit keyboard focus lets the arrow keys, Return, Space and Escape reach this
                // overlay's PreviewKeyDown.
                Keyboard.Focus(overlay);
                return;
            }
        }

        _overlays[0].Activate();
        _overlays[0].Focus();
    }

    private void OnSampleTimerTick(object? sender, EventArgs e)
    {
        UpdateSample();
    }

    private void OnOverlayMouseMoved(ScreenOverlayWindow sender)
    {
        UpdateSample();
    }

    /// <summary>
    /// Any failed step returns without touching _currentColor, so the last good sample stays in
    /// use. A point outside the snapshot is one such failure.
    /// </summary>
    private void UpdateSample()
    {
        if (_completed)
        {
            return;
        }

        if (!NativeScreenSampler.TryGetCursorPosition(out var x, out var y))
        {
            return;
        }

        if (!_snapshot!.TrySampleScreen(x, y, out var color))
        {
            return;
        }

        _currentColor = color;
        _hasCurrentColor = true;
        _preview.UpdatePreview(color, x, y, _monitors);
    }

    private void OnOverlayLeftButtonDown(ScreenOverlayWindow sender)
    {
        UpdateSample();
    }

    /// <summary>
    /// Pressing the button only refreshes the sample. The session ends on release.
    /// </summary>
    private void OnOverlayLeftButtonUp(ScreenOverlayWindow sender)
    {
        UpdateSample();

        if (_hasCurrentColor)
        {
            Complete(_currentColor);
        }
        else
        {
            Cancel();
        }
    }

    /// <summary>
    /// A right-button press does nothing beyond being marked handled by the overlay, and cancelling
    /// waits for the release.
    /// </summary>
    private void OnOverlayRightButtonDown(ScreenOverlayWindow sender)
    {
    }

    private void OnOverlayRightButtonUp(ScreenOverlayWindow sender)
    {
        Cancel();
    }

    private void OnOverlayKeyPressed(ScreenOverlayWindow sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Each arrow key moves the real cursor by one pixel and resamples, which allows
            // pixel-exact picking. Handled stops the key from being routed further.
            case Key.Left:
                NativeScreenSampler.MoveCursor(-1, 0);
                e.Handled = true;
                UpdateSample();
                break;
            case Key.Right:
                NativeScreenSampler.MoveCursor(1, 0);
                e.Handled = true;
                UpdateSample();
                break;
            case Key.Up:
                NativeScreenSampler.MoveCursor(0, -1);
                e.Handled = true;
                UpdateSample();
                break;
            case Key.Down:
                NativeScreenSampler.MoveCursor(0, 1);
                e.Handled = true;
                UpdateSample();
                break;
            // Unlike a left-button release, Return or Space with no sample yet leaves the picker
            // open.
            case Key.Return:
            case Key.Space:
                UpdateSample();
                if (_hasCurrentColor)
                {
                    Complete(_currentColor);
                }
                e.Handled = true;
                break;
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A null result is how callers learn the pick was abandoned.
    /// </summary>
    private void Cancel()
    {
        Complete(null);
    }

    private void Complete(Color? color)
    {
        if (_completed)
        {
            return;
        }

        // Set before any window is hidden or closed, so input, close and cancellation events
        // raised during teardown find the session finished.
        _completed = true;
        _sampleTimer.Stop();

        foreach (var overlay in _overlays)
        {
            overlay.Hide();
        }

        if (_preview.IsVisible)
        {
            _preview.Hide();
        }

        // Handlers are removed before each Close, so closing an overlay here does not come back
        // through OnOverlayClosed.
        foreach (var overlay in _overlays.ToArray())
        {
            overlay.MouseMoved -= OnOverlayMouseMoved;
            overlay.LeftButtonDown -= OnOverlayLeftButtonDown;
            overlay.LeftButtonUp -= OnOverlayLeftButtonUp;
            overlay.RightButtonDown -= OnOverlayRightButtonDown;
            overlay.RightButtonUp -= OnOverlayRightButtonUp;
            overlay.KeyPressed -= OnOverlayKeyPressed;
            overlay.Closed -= OnOverlayClosed;
            overlay.Close();
        }

        _overlays.Clear();

        _preview.Close();
        // Stops a later token cancellation from queuing another Cancel.
        _cancellationRegistration.Dispose();

        if (_owner is not null)
        {
            _owner.Activate();
            _owner.Focus();
        }

        // Set last, after every window is closed and the owner has focus again, so code awaiting
        // the task sees the picker fully gone.
        _completion.TrySetResult(color);
    }

    /// <summary>
    /// An overlay closed by anything other than Complete cancels the whole session.
    /// </summary>
    private void OnOverlayClosed(ScreenOverlayWindow sender)
    {
        if (!_completed)
        {
            Cancel();
        }
    }
}

/// <summary>
/// A borderless, topmost window that covers one monitor with its slice of the snapshot. It handles
/// its own mouse and key input and re-raises it as the typed events the picker subscribes to.
/// </summary>
internal sealed class ScreenOverlayWindow : Window
{
    private readonly Image _image;

    public ScreenOverlayWindow(
        DesktopMonitor monitor,
        ImageSource source)
    {
        Monitor = monitor;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Background = Brushes.Black;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // ForceCursor keeps the crosshair over the image and the window's content.
        Cursor = Cursors.Cross;
        ForceCursor = true;

        // Fill stretching with nearest-neighbour scaling makes the frozen image cover the window
        // without smoothing between pixels.
        _image = new Image
        {
            Source = source,
            Stretch = Stretch.Fill,
            StretchDirection = StretchDirection.Both,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);

        Content = _image;

        // Placement over the monitor is applied once the native window exists and again once it
        // has loaded.
        SourceInitialized += OnSourceInitialized;
        Loaded += OnLoaded;
        PreviewMouseMove += OnPreviewMouseMove;
        PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
        PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
        PreviewMouseRightButtonUp += OnPreviewMouseRightButtonUp;
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public DesktopMonitor Monitor { get; }

    public event Action<ScreenOverlayWindow>? MouseMoved;
    public event Action<ScreenOverlayWindow>? LeftButtonDown;
    public event Action<ScreenOverlayWindow>? LeftButtonUp;
    public event Action<ScreenOverlayWindow>? RightButtonDown;
    public event Action<ScreenOverlayWindow>? RightButtonUp;
    public event Action<ScreenOverlayWindow, KeyEventArgs>? KeyPressed;
    /// <summary>
    /// Hides Window.Closed with an event that passes the overlay. OnClosed raises it after the base
    /// handling.
    /// </summary>
    public new event Action<ScreenOverlayWindow>? Closed;

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        NativeScreenSampler.PlaceOverlay(this, Monitor);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        NativeScreenSampler.PlaceOverlay(this, Monitor);
    }

    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
    {
        MouseMoved?.Invoke(this);
    }

    private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking mouse buttons handled stops clicks from reaching anything inside the overlay.
        e.Handled = true;
        LeftButtonDown?.Invoke(this);
    }

    private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        LeftButtonUp?.Invoke(this);
    }

    private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        RightButtonDown?.Invoke(this);
    }

    private void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        RightButtonUp?.Invoke(this);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        KeyPressed?.Invoke(this, e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Closed?.Invoke(this);
    }
}

/// <summary>
/// A small transparent, topmost, click-through window that shows the current swatch next to the
/// cursor.
/// </summary>
internal sealed class ScreenColorPreviewWindow : Window
{
    private const double PreviewWidth = 138;
    private const double PreviewHeight = 54;
    private const double CursorOffset = 18;

    private readonly Border _swatch;
    private readonly TextBlock _value;

    public ScreenColorPreviewWindow()
    {
        Width = PreviewWidth;
        Height = PreviewHeight;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing this window never takes focus from the overlay that receives the keys.
        ShowActivated = false;
        IsHitTestVisible = false;

        _swatch = new Border
        {
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(3),
            BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
            BorderThickness = new Thickness(1)
        };
        _value = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("Font-Monospace"),
            FontSize = 12
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        panel.Children.Add(_swatch);
        panel.Children.Add(new Border { Width = 10 });
        panel.Children.Add(_value);

        Content = new Border
        {
            Padding = new Thickness(9),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Color.FromArgb(238, 28, 28, 28)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(72, 72, 72)),
            BorderThickness = new Thickness(1),
            Child = panel
        };
    }

    /// <summary>
    /// Builds a new brush on each call. For the color (255, 128, 0) the text reads "#FF8000" and,
    /// on a second line, "255, 128, 0". The window is then placed CursorOffset (18) away from the
    /// cursor, taking the monitors into account.
    /// </summary>
    public void UpdatePreview(
        Color color,
        int screenX,
        int screenY,
        IReadOnlyList<DesktopMonitor> monitors)
    {
        _swatch.Background = new SolidColorBrush(color);
        _value.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}\n{color.R}, {color.G}, {color.B}";

        NativeScreenSampler.PositionWindowNearPoint(this, screenX, screenY, CursorOffset, monitors);
    }
}
