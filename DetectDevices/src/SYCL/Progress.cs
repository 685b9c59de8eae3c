/*
 * Holds process-wide progress state for a running job and notifies subscribers through
 * ProgressUpdated. Native code reports through SetSimple(double), which stores a bare fraction.
 * SetProgress instead writes to Current when several tasks are tracked and to Overall otherwise,
 * and Get reads back from the same one. StartNew resets everything before a job; task counts and
 * text are stored without raising the event.
 */
using System;

namespace DalsaTec.DetectDevices.SYCL;

internal enum ProgressType { Single, Multiple, Indeterminate }

internal static class Progress
{
    internal delegate void ProgressUpdatedHandler();
    internal static float SimpleProgress { get; set; } = 0;
    internal static int CurrentTask { get; set; } = 0;
    internal static int TaskCount { get; set; } = 0;
    internal static ProgressData Current { get; set; } = new();
    internal static ProgressData Overall { get; set; } = new();
    internal static ProgressType Type { get; set; } = ProgressType.Single;
    /// <summary>
    /// Null until Clear or SetText assigns it.
    /// </summary>
    internal static string ProgressText { get; set; }

    /// <summary>
    /// SimpleProgress is left unchanged here.
    /// </summary>
    internal static void Clear()
    {
        ProgressText = string.Empty;
        Type = ProgressType.Single;
        CurrentTask = 0;
        TaskCount = 0;
        Current.Clear();
        Overall.Clear();
    }

    internal static void StartNew(ProgressType type, int tasks = 0)
    {
        // Clear resets Type to Single, so the requested type is set after it.
        Clear();
        Type = type;
        TaskCount = tasks;
    }

    internal static void SetSimple(float progress)
    {
        SimpleProgress = progress;
        RaiseProgressUpdated();
    }

    /// <summary>
    /// Matches the native progress callback in InteropBridge, which passes a double.
    /// </summary>
    internal static void SetSimple(double p) { SetSimple((float)p); }

    internal static void SetProgress(float progress)
    {
        if (Type == ProgressType.Multiple)
            Current.Set(progress);
        else
            Overall.Set(progress);

        RaiseProgressUpdated();
    }

    internal static float Get()
    {
        return Type == ProgressType.Multiple ? Current.CurrentProgress : Overall.CurrentProgress;
    }


    /// <summary>
    /// Does not check against TaskCount.
    /// </summary>
    internal static void IncrementTask(int by = 1) => CurrentTask += by;
    internal static void SetText(string text) => ProgressText = text;

    internal static event ProgressUpdatedHandler ProgressUpdated;
    internal static void RaiseProgressUpdated()
    {
        ProgressUpdated?.Invoke();
    }
}

internal class ProgressData
{
    internal float CurrentProgress { get; set; } = 0;
    internal float LastProgress { get; set; } = 0;
    internal TimeOnly LastProgressTime { get; set; } = TimeOnly.MinValue;

    internal void Clear()
    {
        LastProgress = 0;
        CurrentProgress = 0;
        LastProgressTime = TimeOnly.MinValue;
    }

    /// <summary>
    /// Shifts the previous value into LastProgress and stamps the local time of day of this update.
    /// </summary>
    internal void Set(float progress)
    {
        LastProgress = CurrentProgress;
        CurrentProgress = progress;
        LastProgressTime = TimeOnly.FromDateTime(DateTime.Now);
    }
}
