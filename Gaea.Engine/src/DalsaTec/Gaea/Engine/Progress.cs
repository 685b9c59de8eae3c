/*
 * Holds shared static progress state: a fractional amount, a step counter with its maximum, and
 * two strings. SetAmount and Step raise ProgressUpdated, and setting the outer text raises
 * ProgressTextChanged. AddText only stores the inner text, which SetNewOuterText later uses as a
 * prefix.
 */
using System;
using System.Collections.Concurrent;
using Serilog;

namespace DalsaTec.Gaea.Engine;

internal static class Progress
{
    private static float _amount;

    private static int _stepCount;

    private static int _maxStepCount;

    private static string _text;

    private static string _outerText;

    internal static float Amount
    {
        get => _amount;
        set => _amount = value;
    }

    internal static int StepCount
    {
        get => _stepCount;
        set => _stepCount = value;
    }

    internal static int MaxStepCount
    {
        get => _maxStepCount;
        set => _maxStepCount = value;
    }

    private static string Text
    {
        get => _text;
        set => _text = value;
    }

    private static string OuterText
    {
        get => _outerText;
        set => _outerText = value;
    }

    internal static void Reset()
    {
        // The first call raises ProgressTextChanged with the kept inner text plus a backslash, and
        // the second overwrites it with an empty string, so listeners get two events. Text is not
        // cleared and ProgressUpdated is not raised.
        SetNewOuterText(string.Empty);
        AddOuterText(string.Empty);
        StepCount = 0;
        MaxStepCount = 0;
        Amount = 0;
    }

    internal static void SetAmount(float amount)
    {
        Amount = amount;
        OnProgressUpdated();
    }

    internal static void SetAmount(double amount)
    {
        SetAmount((float)amount);
    }

    /// <summary>The name the nodes use for SetAmount.</summary>
    internal static void Report(float amount) => SetAmount(amount);

    internal static void Step(int count = 1)
    {
        StepCount += count;
        // Steps map to a fifth of the full range: 5 of 10 steps gives 0.5 * 0.2 = 0.1. With
        // MaxStepCount at 0 the float division gives infinity or NaN instead of throwing.
        SetAmount((float)StepCount / (float)MaxStepCount * .2f);
    }

    internal static void AddOuterText(string text)
    {
        OuterText = text;
        OnOuterTextChanged(text);
    }

    internal static void AddText(string text)
    {
        Text = text;
    }

    internal static void SetNewOuterText(string text)
    {
        // The literal is a single backslash, so Text Erosion and text Pass 2 give Erosion\Pass 2.
        AddOuterText(Text + "\\" + text);
    }

    internal delegate void ProgressUpdatedHandler();

    internal static event ProgressUpdatedHandler? ProgressUpdated;

    public delegate void ProgressTextChangedHandler(string newText);

    public static event ProgressTextChangedHandler? ProgressTextChanged;

    public static void OnOuterTextChanged(string newText)
    {
        ProgressTextChanged?.Invoke(newText);
    }

    internal static void OnProgressUpdated()
    {
        ProgressUpdated?.Invoke();
    }
}
