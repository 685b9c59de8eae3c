/*
 * Remaps every height of a map through a seeded, jittered one-dimensional lattice that is refined
 * over several subdivision steps, giving a piecewise-linear remapping whose breakpoints are pushed
 * up or down by randomised shifts. Band folds its loose parameters into one ErosionSettings object
 * and fills its 512-byte table from the seed. It then calls Erode separately for each pixel across
 * parallel rows, and Erode only reads the settings. Erode returns the new height and, through its
 * out parameter, a layer value that Band writes into the optional layers map. The result is
 * finally rescaled into the input's height range.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Processing;

namespace DalsaTec.Gaea.Nodes.Core;

internal static class HeightBands
{
    internal static Map Band(Map heightmap, int resolution, float amount = 0.1f, int droplets = 12, float erosion = 0.5f, int seed = 0, float erosionRange = 0f, float depositRange = -2f, int dropletPlacementIterations = 5, float initialSedimentFill = 0f, float minBaseHeight = 0f, float precipitationBias = 0f, Map layers = null, float depositDistanceRange = 0.6f)
    {
        // The 0.01 floor keeps InverseSpacing finite when amount is zero or negative.
        float spacing = MathF.Max(amount, 0.01f);
        ErosionSettings settings = new()
        {
            Persistence = 0.5f + 0.5f * depositDistanceRange,
            Strength = erosion,
            PrimaryBias = erosionRange
        };
        // Worked values: bias 0 gives spread 2, low -0.5 and high 0.5, while bias 0.5 gives spread
        // 1.5, low 0 and high 0.5, so Low and High always stay within -0.5 to 0.5.
        settings.PrimarySpread = 2f - MathF.Abs(settings.PrimaryBias);
        settings.PrimaryLow = 0.5f * MathF.Max(-1f, settings.PrimaryBias * 2f - 1f);
        settings.PrimaryHigh = 0.5f * MathF.Min(1f, settings.PrimaryBias * 2f + 1f);
        // A depositRange below -1, as the default -2 is, means the secondary steps reuse
        // erosionRange.
        settings.SecondaryBias = depositRange < -1f ? erosionRange : depositRange;
        settings.SecondarySpread = 2f - MathF.Abs(settings.SecondaryBias);
        settings.SecondaryLow = 0.5f * MathF.Max(-1f, settings.SecondaryBias * 2f - 1f);
        settings.SecondaryHigh = 0.5f * MathF.Min(1f, settings.SecondaryBias * 2f + 1f);
        settings.PrimarySteps = dropletPlacementIterations;
        settings.EdgeWeight = initialSedimentFill;
        Map result = new(heightmap.Resolution, 1);
        XorShift64Star xorShift = new(seed);
        // Erode reads indices of at most 255 + 14 = 269, so 512 entries keep every read in range,
        // and the same seed always yields the same table.
        settings.Table = new byte[512];
        settings.Jitter = 1f - minBaseHeight;
        settings.Randomness = 1f - precipitationBias;
        for (int k = 0; k < 512; k++)
        {
            settings.Table[k] = (byte)(xorShift.NextU64() & 0xFF);
        }
        settings.Spacing = spacing;
        settings.InverseSpacing = 1f / spacing;
        settings.Iterations = droplets;
        // Each row belongs to one task, so the writes never overlap. Layers is written only when a
        // map is given, and its value is scaled by spacing.
        if (layers == null)
        {
            Parallel.For(0, resolution, delegate (int y)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float height;
                    result[x, y] = Erode(heightmap[x, y], out height, settings);
                }
            });
        }
        else
        {
            Parallel.For(0, resolution, delegate (int y)
            {
                for (int x = 0; x < resolution; x++)
                {
                    float height;
                    result[x, y] = Erode(heightmap[x, y], out height, settings);
                    layers[x, y] = height * spacing;
                }
            });
        }
        // Range is passed the result's own min and max followed by the input's, bringing the
        // output back to the heightmap's height span.
        heightmap.MinMax(out var outMin, out var outMax);
        result.MinMax(out var outMin2, out var outMax2);
        result = result.Range(outMin2, outMax2, outMin, outMax);
        return result;
    }

    /// <summary>
    /// Finds the lattice cell that holds value / Spacing, then narrows it Iterations times, and
    /// returns Spacing times the linear interpolation of the cell's Values at the position of
    /// scaled between its Edges.
    /// </summary>
    private static float Erode(float value, out float layer, ErosionSettings settings)
    {
        // Each edge offset runs from centering to centering + Jitter * 255/256, so it stays near
        // the cell middle: Jitter 0 puts every edge at +0.5, and Jitter 1 spreads edges over the
        // whole cell.
        float centering = (1f - settings.Jitter) * 0.5f;
        Cell lower = default;
        Cell upper = default;
        float scaled = value * settings.InverseSpacing;
        float position = 0f;
        float amplitude;
        // Adding 1000 before the cast makes truncation act as floor for scaled above -1000, and
        // with the 998 the loop's first decrement starts at floor(scaled) + 1.
        int cell = (int)(value * settings.InverseSpacing + 1000f);
        cell -= 998;
        // Walks down one lattice cell at a time until the jittered lower edge is at or below
        // scaled. For example, with scaled 3.4 it tries cell 4 first, then 3, then 2 if cell 3's
        // offset exceeds 0.4.
        do
        {
            cell--;
            lower.Index = cell & 0xFF;
            upper.Index = (cell + 1) & 0xFF;
            lower.Value = cell;
            upper.Value = cell + 1;
            amplitude = 1f;
            // The layer value starts at the integer cell index and is then adjusted by each
            // refinement step.
            layer = lower.Value;
            lower.Value += settings.Table[lower.Index += 12] / 256f * settings.Jitter + centering;
            upper.Value += settings.Table[upper.Index += 12] / 256f * settings.Jitter + centering;
            lower.Edge = lower.Value;
            upper.Edge = upper.Value;
        }
        while (scaled < lower.Edge);
        // Persistence shrinks amplitude each step; the default depositDistanceRange 0.6 gives 0.8,
        // so the fourth step weighs 0.8^4 ≈ 0.41.
        for (int step = 0; step < settings.Iterations; step++)
        {
            amplitude *= settings.Persistence;
            position = (scaled - lower.Edge) / (upper.Edge - lower.Edge);
            float split = settings.Table[lower.Index] / 256f * settings.Jitter + centering;
            float shift;
            if (step < settings.PrimarySteps)
            {
                // The random shift is clamped to -1..1, then Randomness blends it toward the fixed
                // Low or High of the side that scaled falls on; precipitationBias 1 removes the
                // random part entirely.
                shift = (-2f * (settings.Table[upper.Index] / 256f) + 1f) * settings.PrimarySpread + settings.PrimaryBias;
                shift = shift < -1f ? -1f : shift;
                shift = shift > 1f ? 1f : shift;
                shift = shift * settings.Randomness + (1f - settings.Randomness) * (position < split ? settings.PrimaryLow : settings.PrimaryHigh);
            }
            else
            {
                shift = (-2f * (settings.Table[upper.Index] / 256f) + 1f) * settings.SecondarySpread + settings.SecondaryBias;
                shift = shift < -1f ? -1f : shift;
                shift = shift > 1f ? 1f : shift;
                shift = shift * settings.Randomness + (1f - settings.Randomness) * (position < split ? settings.SecondaryLow : settings.SecondaryHigh);
            }
            // EdgeWeight 1 scales the shift by the distance from split to the bound it moves
            // toward, and EdgeWeight 0 scales it by the distance to the nearer bound.
            float nearest = MathF.Min(split, 1f - split);
            if (shift < 0f)
            {
                shift *= split * settings.EdgeWeight + (1f - settings.EdgeWeight) * nearest;
            }
            else
            {
                shift *= (1f - split) * settings.EdgeWeight + (1f - settings.EdgeWeight) * nearest;
            }
            shift *= settings.Strength;
            if (position < split)
            {
                // Table / 255 - 1 lies in -1..0, so the left branch raises layer and the right
                // branch lowers it.
                layer -= amplitude * (settings.Table[lower.Index] / 255f - 1f);
                upper.Value = lower.Value + (upper.Value - lower.Value) * (split + shift);
                upper.Edge = lower.Edge + (upper.Edge - lower.Edge) * split;
                // Narrowing to the left half gives the new upper bound the old lower table index,
                // before both indices are rehashed through the table.
                upper.Index = lower.Index;
            }
            else
            {
                layer += amplitude * (settings.Table[lower.Index] / 255f - 1f);
                lower.Value = lower.Value + (upper.Value - lower.Value) * (split + shift);
                lower.Edge = lower.Edge + (upper.Edge - lower.Edge) * split;
            }
            lower.Index = settings.Table[lower.Index + 12];
            upper.Index = settings.Table[upper.Index + 14];
        }
        // When the edges have met or crossed, this branch avoids dividing by a zero or negative
        // width.
        if (upper.Edge > lower.Edge)
        {
            position = (scaled - lower.Edge) / (upper.Edge - lower.Edge);
        }
        else
        {
            position = lower.Edge;
        }
        return settings.Spacing * (lower.Value + (upper.Value - lower.Value) * position);
    }

    /// <summary>
    /// Precomputed parameters shared read-only by all threads in Band.
    /// </summary>
    private sealed class ErosionSettings
    {
        internal int Iterations;
        internal byte[] Table;
        internal float Spacing;
        internal float InverseSpacing;
        internal float Jitter;
        internal float Randomness;
        internal float Strength;
        internal float PrimaryBias;
        internal float PrimarySpread;
        internal float PrimaryLow;
        internal float PrimaryHigh;
        internal float SecondaryBias;
        internal float SecondarySpread;
        internal float SecondaryLow;
        internal float SecondaryHigh;
        internal int PrimarySteps;
        internal float EdgeWeight;
        internal float Persistence;
    }

    private struct Cell
    {
        internal float Value;
        internal float Edge;
        internal int Index;
    }
}
