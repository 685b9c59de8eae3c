/*
 * Holds static progress state and raises two events: setting progress updates Progress and raises
 * Ticked, and logging stores the message and raises MessageReceived. Advance turns Count and Total
 * into a percentage, so Total has to be set before advancing.
 */
using System;

/// <summary>
/// Tracks progress and status messages for running work
/// </summary>
internal static class ProgressTracker
{
    internal static float Progress { get; set; }

    internal static int Count { get; set; }

    internal static int Total { get; set; }

    private static string CurrentMessage { get; set; }

    private static string Prefix { get; set; }

    internal static void Reset()
    {
        // This raises the stored Prefix followed by ": " as a message before the empty one; the
        // prefix itself is kept.
        LogWithPrefix(string.Empty);
        Log(string.Empty);
        Count = 0;
        Total = 0;
        Progress = 0f;
    }

    internal static void SetProgress(float progress)
    {
        Progress = progress;
        RaiseTicked();
    }

    internal static void SetProgress(double progress)
    {
        SetProgress((float)progress);
    }

    internal static void Advance(int steps = 1)
    {
        Count += steps;
        // Example: Count 3 and Total 12 give 25; a Total of 0 gives infinity or NaN, with no
        // exception.
        SetProgress((float)Count / (float)Total * 100f);
    }

    internal static void Log(string message = "")
    {
        CurrentMessage = message;
        RaiseMessage(message);
    }

    internal static void SetPrefix(string prefix)
    {
        Prefix = prefix;
    }

    internal static void LogWithPrefix(string message)
    {
        Log(Prefix + ": " + message);
    }

    public static event MessageHandler MessageReceived;

    public static void RaiseMessage(string message)
    {
        // The handler is copied into a local, so an unsubscribe between the null check and the
        // invoke can't leave it null.
        MessageHandler handler = MessageReceived;
        if (handler == null)
            return;

        handler.Invoke(message);
    }

    internal static event TickHandler Ticked;

    internal static void RaiseTicked()
    {
        TickHandler handler = Ticked;
        if (handler == null)
            return;

        handler.Invoke();
    }

    public delegate void MessageHandler(string message);

    internal delegate void TickHandler();
}
