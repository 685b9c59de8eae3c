/*
 * Hands out the 83 resource-style keys CUSTOM_1 to CUSTOM_83 in shuffled order, driven by an
 * XorShift64Star seeded in the constructor.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.UI.Utilities;

public class ColorShuffler
{
    internal List<string> colors;

    private int currentIndex;

    private XorShift64Star random;

    public ColorShuffler(int seed = 0)
    {
        colors = new List<string>();
        for (var i = 1; i <= 83; i++)
        {
            colors.Add($"CUSTOM_{i}");
        }

        random = new XorShift64Star(seed);
        ShuffleColors();
    }

    private void ShuffleColors()
    {
        for (var i = 0; i < colors.Count; i++)
        {
            // Swaps position i with a position at or after it chosen by Next(Count - i), e.g.
            // Next(83) for the first slot; this is the Fisher-Yates pattern.
            var swapIndex = i + (int)random.Next(colors.Count - i);
            var value = colors[swapIndex];
            colors[swapIndex] = colors[i];
            colors[i] = value;
        }

        currentIndex = 0;
    }

    public string GetNextColor()
    {
        // Once all 83 keys have been used, the list is reshuffled from its current order and the
        // index restarts, so no key repeats within a round of 83 calls.
        if (currentIndex >= colors.Count)
        {
            ShuffleColors();
        }

        return colors[currentIndex++];
    }
}
