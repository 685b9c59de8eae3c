using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using DalsaTec;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// Represents a static class for the <see cref="System.Windows.Controls.Primitives.TickBar.Ticks"/> and thus <see cref="TickBar.TickFrequency"/> placement.
/// </summary>
public static class TicksPlacement
{
    /// <summary>
    /// A curve below 6 gets evenly stepped ticks; steeper curves get ticks that restart at each
    /// power of ten.
    /// </summary>
    public static (List<double> normalizedValues, List<double> nonNormalizedValues) Ticks(float minValue, float maxValue, float curve, int maxTicksAmount = 15)
    {
        if (curve < 6)
            return TicksRegular(minValue, maxValue, curve, maxTicksAmount);
        return TicksIrregular(minValue, maxValue, curve, maxTicksAmount);
    }

    /// <summary>
    /// Gets the placement of the ticks if a certain value count per major tick`s gap has to be fulfilled.
    /// </summary>
    /// <param name="minValue">float.Smallest point on The Slider.</param>
    /// <param name="maxValue">float. Largest point on The Slider.</param>
    /// <param name="curve">float. Defines the curve of the Slider.</param>
    /// <param name="maxTicksAmount">int. Define the maximum values per one major ticks gap.</param>
    /// <returns>
    /// A tuple`s two non txTyped lists,
    /// <br>The first list contains the ticks position`s that only contain a float from 0 to 1.</br>
    /// <br>The second list contains the ticks position`s according the min, max and curve.</br>
    /// </returns>
    public static (List<double> normalizedValues, List<double> nonNormalizedValues) TicksRegular(float minValue, float maxValue, float curve, int maxTicksAmount = 15)
    {
        double[] majorTicksValues =
        [
            1, 2, 2.5, 5, 10
        ];

        // Raw gap between ticks. Min 0, Max 100 and 15 ticks give 6.67, scaled to 6.67 and rounded
        // up to the 10 step.
        double majorTicksGap = (maxValue - minValue) / maxTicksAmount;

        var normalizedTicksValues = new List<double>(100);
        var nonNormalizedTicksValues = new List<double>(100);

        // Get the first digit of the current nonNormalized value.
        var log = Math.Floor(Math.Log10(majorTicksGap));
        var power = Math.Pow(10, log);
        majorTicksGap /= power;

        // Determine which of the following the first digit most closely aligns with
        var currentMajorTickValueIndex = 0;

        while (majorTicksValues[currentMajorTickValueIndex++] < majorTicksGap) ;
        // Set the value to a number in the slider`s scale.
        majorTicksGap = majorTicksValues[currentMajorTickValueIndex - 1] * power;

        // Start and when to end the major ticks
        var firstMajorTickValue = Math.Ceiling(minValue / majorTicksGap) * majorTicksGap;
        // Skips a tick placed exactly on minValue, so the first tick lies strictly inside the
        // range.
        if (firstMajorTickValue == minValue)
            firstMajorTickValue += majorTicksGap;

        // Iteratively add the major tick values to the list.
        while (firstMajorTickValue < maxValue)
        {
            nonNormalizedTicksValues.Add(firstMajorTickValue);
            firstMajorTickValue += majorTicksGap;
        }

        nonNormalizedTicksValues.TrimExcess();

        var newTickValues = new List<double>(nonNormalizedTicksValues.Count);
        // Update the values to the normalized equivalent.
        foreach (var value in nonNormalizedTicksValues)
            newTickValues.Add(LogValue(value, minValue, maxValue, curve));

        return (newTickValues, nonNormalizedTicksValues);
    }

    /// <summary>
    /// Gets the placement of the ticks if a less strict ticks`s count per major tick`s gap has to be fulfilled.
    /// </summary>
    /// <param name="minValue">float. Smallest point on the Slider.</param>
    /// <param name="maxValue">float. Largest point on the Slider.</param>
    /// <param name="curve">float. Defines the curve of the slider.</param>
    /// <param name="maxTicksAmount">int. Define the maximum values per one major ticks gap.</param>
    /// <returns>
    /// A tuple`s two non txTyped lists,
    /// <br>The first list contains the ticks position`s that only contain a float from 0 to 1.</br>
    /// <br>The second list contains the ticks position`s according the min, max and curve.</br>"
    /// </returns>
    public static (List<double> normalizedValues, List<double> nonNormalizedValues) TicksIrregular(float minValue, float maxValue, float curve, int maxTicksAmount = 15)
    {
        // Set the major ticks pattern
        double[] majorTicksValues =
        [
            1, 2, 2.5, 10
        ];

        List<double> nonNormalizedTicksValues = new(100);
        // Needs a positive minValue; zero or a negative value gives an infinite or NaN logarithm.
        var log = Math.Log10(minValue);
        double firstDigit = Math.Floor(log);
        var power = Math.Pow(10, firstDigit);
        var index = 0;
        // Get the minimum amount of major ticks to fit the requirements: the last MajorTick not fitting the conditions.
        while (true)
        {
            nonNormalizedTicksValues.Clear();
            var majorTicksGap = majorTicksValues[index++] * power;
            var iterator = majorTicksGap;
            var limit = power * 10d;
            // Puts the bottom limit of the slider value to an actual major tick.
            while (iterator <= minValue)
            {
                iterator += majorTicksGap;
            }

            while (iterator < maxValue)
            {
                nonNormalizedTicksValues.Add(iterator);
                iterator += majorTicksGap;
                // On reaching the decade limit, the gap grows tenfold. From 1 with gap 2:
                // 2, 4, 6, 8, then 10 hits the limit, so the gap becomes 20.
                if (Math.Abs(iterator - limit) < majorTicksGap / 2)
                {
                    iterator = limit;
                    majorTicksGap *= 10;
                    limit *= 10;
                    if (iterator < majorTicksGap && iterator < maxValue)
                    {
                        nonNormalizedTicksValues.Add(iterator);
                        iterator = majorTicksGap;
                    }

                    // Indicates that the next power of 10 has been reached.
                }
                else if (iterator > limit)
                {
                    limit *= 10;
                    iterator = limit;
                    // Indicates that the next power of 10 has been reached.
                }
            }
            // Until the major ticks`s gap holds the minimum amount of values accordingly the slider value limits.
            if (!(nonNormalizedTicksValues.Count > maxTicksAmount && index < majorTicksValues.Length))
            {
                break;
            }
        }

        nonNormalizedTicksValues.TrimExcess();

        List<double> newTickValues = new(nonNormalizedTicksValues.Count);
        //Update the values to the normalized equivalent.
        foreach (var tickPosition in nonNormalizedTicksValues)
            newTickValues.Add(LogValue(tickPosition, minValue, maxValue, curve));

        return (newTickValues, nonNormalizedTicksValues);
    }

    /// <summary>
    /// Maps a value to 0 to 1, then bends it with log(x * (e^curve - 1) + 1) / curve; curve 0 stays
    /// linear. Min equal to Max divides by zero.
    /// </summary>
    private static double LogValue(double value, float minValue, float maxValue, float curve)
    {
        value -= minValue;
        value /= maxValue - minValue;

        return curve == 0 ? value : Math.Log(value * (Math.Exp(curve) - 1) + 1) / curve;
    }
}
