/*
 * Drives a fake progress value from a dispatcher timer ticking about every 33 ms and reports each
 * step through the callback. Start resets the state and runs the timer. Each tick eases the value
 * toward an exponential curve capped at MaxProgress, with a wobble that fades as the curve rises.
 * Complete switches the ticks to a fast approach to 100, after which the timer stops.
 */
using System;
using System.Windows.Threading;

namespace DalsaTec.Gaea.Controls;

public sealed class SimulatedProgress : IDisposable {
    private readonly DispatcherTimer _timer;
    private readonly Action<double> _onProgress;
    private readonly System.Diagnostics.Stopwatch _watch = new();

    public double ExpectedSeconds { get; set; } = 55;
    public double MaxProgress { get; set; } = 72;

    public double Progress => _current;

    double _current;
    double _target;
    bool _completing;

    public SimulatedProgress(Action<double> onProgress) {
        _onProgress = onProgress;
        _timer = new DispatcherTimer {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _timer.Tick += Tick;
    }

    public void Start() {
        _timer.Stop();
        _watch.Restart();

        _current = 0;
        _target = 0;
        _completing = false;
        _onProgress(0);
        _timer.Start();
    }

    private void Tick(object sender, EventArgs e) {
        if (_completing) {
            // Closes a quarter of the remaining gap each tick; from 72 the gap falls below 0.1
            // after 20 ticks (28·0.75^20 ≈ 0.09), and the value then snaps to 100.
            _current += (100 - _current) * 0.25;
            if (_current >= 99.9) {
                _current = 100;
                _onProgress(100);
                _timer.Stop();
                _watch.Stop();
                return;
            }
        }
        else {
            // With the defaults, the curve reaches 1−e^−3 ≈ 95% of 72, about 68, at 55 seconds.
            // The wave's weight is 1 while the curve is below 30 and still 7/45 at 68, since the
            // curve never passes 75.
            var elapsed = _watch.Elapsed.TotalSeconds;

            // Slow logarithmic-style
            var baseProgress =
                MaxProgress *
                (1 - Math.Exp(-3.0 / Math.Max(0.1, ExpectedSeconds) * elapsed));

            // Oscillation amount fades as we approach 75%
            var wave =
                Math.Sin(elapsed * 2.7) * 3 +
                Math.Sin(elapsed * 5.3) * 1.2 +
                Math.Sin(elapsed * 0.9) * 2;

            // 1 near start, 0 once beyond ~75%
            var waveWeight = Math.Clamp((75 - baseProgress) / 45.0, 0, 1);

            // The lower bound of _current keeps the target from falling when the wave dips, so the
            // reported value does not move backward.
            _target = Math.Clamp(
                baseProgress + wave * waveWeight,
                _current,
                MaxProgress);

            var baseSpeed = 0.12;
            // Each tick closes between 8.5% and 15.5% of the gap to the target, which varies the
            // pace.
            var frameSpeed = baseSpeed + Math.Sin(elapsed * 1.8) * 0.035;
            _current += (_target - _current) * frameSpeed;
        }

        _onProgress(_current);
    }

    public void Complete() {
        // If the timer is not running (never started, already finished or disposed), the value
        // jumps straight to 100 with one report.
        if (!_timer.IsEnabled) {
            _current = 100;
            _onProgress(100);
            return;
        }

        _completing = true;
    }

    public void Dispose() {
        _timer.Stop();
        _watch.Stop();
    }
}
