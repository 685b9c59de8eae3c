using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea;

/// <summary>
/// Throttled logging utility that suppresses repeated log messages from the same source location
/// within a configurable time interval. Delegates to Serilog.Log static methods for backend compatibility.
/// 
/// Each log call is identified by its source location (file path + line number, captured automatically
/// by [CallerFilePath] and [CallerLineNumber]). If the same location logs more frequently than the
/// specified interval, the message is silently dropped.
/// 
/// String composition uses custom interpolated string handlers so arguments are only formatted
/// when the message will actually be emitted.
/// </summary>
public static class TLog
{
    // Thread-safe dictionary tracking the last log time (Stopwatch ticks) per source location
    private static readonly ConcurrentDictionary<(string File, int Line), long> _lastLogTicks = new();

    /// <summary>
    /// Interpolated string handler that defers formatting until it is known the message will be emitted,
    /// and whose text is passed on to Serilog.Log.Write.
    /// </summary>
    [InterpolatedStringHandler]
    public ref struct MessageHandler
    {
        private DefaultInterpolatedStringHandler _inner;

        /// <summary>
        /// This is set once in the constructor and read by Emit through Enabled.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        /// When false the AppendXxx calls are skipped; the emit function
        /// checks <see cref="Enabled"/> before invoking Serilog.
        /// </summary>
        public readonly bool Enabled => _enabled;

        public MessageHandler(
            int literalLength,
            int formattedCount,
            int intervalMs,
            out bool shouldAppend,
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0)
        {
            // ShouldLog records the timestamp before the level is known. A Verbose or Debug call
            // that Serilog later filters out still uses up this location's interval.
            _enabled = ShouldLog(file, line, intervalMs);
            shouldAppend = _enabled;
            // When suppressed, the inner handler stays default. Because shouldAppend is false, the
            // compiler skips every Append call, so nothing is formatted.
            _inner = _enabled
                ? new DefaultInterpolatedStringHandler(literalLength, formattedCount)
                : default;
        }

        public void AppendLiteral(string value) => _inner.AppendLiteral(value);

        public void AppendFormatted<T>(T value, int alignment = 0, string? format = null)
            => _inner.AppendFormatted(value, alignment, format);

        public string ToStringAndClear() => _inner.ToStringAndClear();
    }

    /// <summary>
    /// InterpolatedStringHandlerArgument passes intervalMs into the MessageHandler constructor.
    /// This lets the throttle decision happen before any part of the string is built.
    /// </summary>
    public static void Verbose(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Verbose, ref message);

    public static void Debug(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Debug, ref message);

    public static void Information(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Information, ref message);

    public static void Warning(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Warning, ref message);

    public static void Error(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Error, ref message);

    public static void Fatal(int intervalMs, [InterpolatedStringHandlerArgument("intervalMs")] ref MessageHandler message)
        => Emit(LogEventLevel.Fatal, ref message);

    // Single emit method — routes through Serilog and passes the message format explicitly
    private static void Emit(LogEventLevel level, ref MessageHandler message)
    {
        // Gate: if the handler determined this call should be suppressed (throttled),
        // skip the Serilog call entirely.
        if (!message.Enabled)
            return;

        // The level check runs before ToStringAndClear, so the string is only materialised for
        // levels that will be written.
        if (Log.IsEnabled(level))
            Log.Write(level, "{Message}", message.ToStringAndClear());
    }

    /// <summary>
    /// Returns true if enough time has passed since the last log at this source location
    /// to emit another message. Uses lock-free TryAdd/TryUpdate for thread-safe updates.
    /// </summary>
    private static bool ShouldLog(string file, int line, int intervalMs)
    {
        // Nothing is logged while even Fatal-level output is disabled
        if (!Log.IsEnabled(LogEventLevel.Fatal))
            return false;

        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Both operands widen to long because Frequency is long, so the product does not overflow
        // int. For example, 250 ms at a frequency of 10,000,000 gives 2,500,000 ticks. An interval
        // of zero or below never suppresses anything.
        var intervalTicks = intervalMs * System.Diagnostics.Stopwatch.Frequency / 1000;
        // The key is only file and line, so two calls written on the same source line share one
        // throttle slot.
        var key = (file, line);

        // This retries until either this thread wins the add or update, or it sees a recent
        // timestamp. Each pass re-reads the value another thread may have stored.
        while (true)
        {
            // Entries are never removed, so there is one entry for each distinct call site that
            // has logged.
            if (_lastLogTicks.TryGetValue(key, out var last))
            {
                // Location already tracked - check if interval has elapsed
                if (now - last < intervalTicks)
                    return false;

                // Interval elapsed - update timestamp and allow logging
                // TryUpdate ensures we only update if the value hasn't changed since we read it
                if (_lastLogTicks.TryUpdate(key, now, last))
                    return true;

                // TryUpdate failed - another thread updated it, retry
                continue;
            }

            // First log from this location - add to dictionary
            // TryAdd ensures we only add if the key doesn't already exist
            if (_lastLogTicks.TryAdd(key, now))
                return true;

            // TryAdd failed - another thread added it, retry
        }
    }
}
