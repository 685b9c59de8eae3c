/*
 * Builds a biome colouring from seven inputs. It first adds pairs of scaled inputs into three
 * working fields. It then scans the output grid row by row, comparing heights half a unit either
 * side of each cell along the cell's horizontal normal to get ridge and valley masks. Those masks,
 * the normals and the working fields feed two palette lookups. The result is a colour vector
 * written to output.worldPosData and a value written to output.heightData. Process separately
 * numbers the unnamed parameters into groups. The output grid is read before it is overwritten, so
 * it must arrive already filled.
 */
using System;
using A;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.Color;

[Serializable]
public class Biome : LayerBase
{
    public Biome()
    {
        Name = "Biome";
        NodeType = NodeClass.Color;
        MinInput = 7;
        UsesCLUTs = true;
    }

    public override void Initialize()
    {
        // Filter-type pins are left out, and the remaining inputs are declared as color sources in
        // meters.
        NodeOutput.OutputStructure all = GetFilteredInput(t => t.Type != PinType.Filter);
        all.SourceUnits = MapScaleType.Meters;
        all.SourceOutput = NodeOutput.OutputType.Color;
        CompleteInputStructure(ref all);
    }

    public override void Process()
    {
        base.Process();
        // With no parameters there is nothing to regroup.
        if (Params.Count <= 0)
        {
            return;
        }

        int i = 0;
        int num = 0;
        for (; i < Params.Count; i++)
        {
            // Every group is cleared first, and only parameters with an empty ActualName are
            // regrouped, in order of appearance: Index counts from 0 and the group name from 1.
            // With names "a", "", "b", "" the second gets Index 0 and GetName(1), and the fourth
            // gets Index 1 and GetName(2).
            Params[i].Group = "";
            if (Params[i].ActualName == "")
            {
                Params[i].Group = GroupNames.GetName(num + 1);
                Params[i].Index = num;
                num++;
            }
        }
    }

    /// <summary>
    /// Needs at least seven inputs, indexes 0 through 6, as MinInput requires.
    /// </summary>
    public override bool ModificationCustomLayer(FZA settings, ref Heightfield[] inputs,
        ref Heightfield output)
    {
        var clutTriple = CLUTLibrary.GetClutTriple(Params.GetEnum("Palette"));

        // Each working field is one input scaled to a hundredth plus another input. heightfield is
        // rewritten per cell below, value is reshaped once by CurvePositive before the loop, and
        // heightfield2 is only read.
        Heightfield heightfield = inputs[0] * 0.01f + inputs[2];
        Heightfield value = inputs[1] * 0.01f + inputs[3];
        Heightfield heightfield2 = inputs[4] * 0.01f + inputs[5];
        value.CurvePositive();
        Vector vector = new Vector(0f, 0f, 1f);
        double low = 0.0;
        double high = 0.9;
        double midpoint = 0.2;
        double steepness = 2.5;
        for (int i = 0; i < output.Resolution; i++)
        {
            for (int j = 0; j < output.Resolution; j++)
            {
                // Only the horizontal direction of the normal is kept, so p and p2 lie half a unit
                // on either side of the cell across the slope.
                Vector3 normal = inputs[6].normalData[i, j];
                normal.z = 0f;
                normal.Normalize();
                Vector3 p = inputs[0].worldPosData[i, j] - normal * 0.5f;
                Vector3 p2 = inputs[0].worldPosData[i, j] + normal * 0.5f;
                Vector worldPosData = inputs[0].worldPosData[i, j];
                float z = inputs[0].SampleWorldPos(p).z;
                float z2 = inputs[0].SampleWorldPos(p2).z;
                // num and value2 are how far the cell sits above each side sample. Their sum
                // drives num2: a sum of 0 gives 0.5, and a sum of 0.02 gives 0.5·tanh(1)+0.5 ≈
                // 0.88, before Flow reshapes it.
                float num = worldPosData.z - z;
                float value2 = worldPosData.z - z2;
                float num2 = Mathf.Clamp01(
                    0.5f * Mathf.Tanh((num + value2) * 50f) + 0.5f);
                num2 = math.Flow(num2, 0.5);
                // A side difference of 0 gives num3 = 0.5·0.6+0.4 = 0.7 and num4 = 0.2. Both are
                // then nudged by how far num2 sits from 0.5.
                float num3 = ((num - value2) * 5f + 0.5f) * 0.6f + 0.4f;
                float num4 = num3 - 0.5f;
                num3 += (num2 - 0.5f) * 0.2f;
                num4 += (num2 - 0.5f) * 0.2f * (0.5f + num4 * 0.5f);
                // This reads the output's incoming y value for this cell, which is overwritten
                // further down, so the result depends on what the output held on entry.
                float num5 = output.worldPosData[i, j].y +
                             (0.25f * output.worldPosData[i, j].y + 0.5f *
                                 Mathf.Clamp01(value2 * 50f) +
                                 0.25f * Mathf.Clamp01(num * 50f));
                // heightfield is rewritten in place as the scan proceeds. The Distort calls
                // receive the whole array with i and j, so any other cells they read may already
                // hold rewritten values, tying the result to the row-by-row order.
                heightfield.heightData[i, j] = Mathf.Clamp01(heightfield.heightData[i, j]);
                // x remaps the dot of the normal with straight up from -1..1 to 0..0.5, so a flat
                // cell gives 0.5. y is the incoming output height, clamped. z is a sigmoid of
                // elevation minus a hundred times heightfield2, clamped.
                Vector a2 = new Vector(
                    0.5f * (Vector3.Dot(inputs[6].normalData[i, j], vector) * 0.5f + 0.5f),
                    Mathf.Clamp01(output.heightData[i, j]),
                    Mathf.Clamp01(Mathf.FromSigmoid(Mathf.Clamp01(worldPosData.z), 0.5f, Mathf.Clamp01(value.heightData[i, j]), 0.0f,
                        (float)steepness) * 100f - 100f * heightfield2.heightData[i, j]));

                // Rearranged, num6 is h + (1 - h)·out·x, which pushes h toward 1: h 0.4, out 1 and
                // x 0.5 give 0.7.
                float num6 = heightfield.heightData[i, j] + (heightfield.heightData[i, j] - 1f) * (0f - output.heightData[i, j]) * a2.x;
                // num7 pulls value toward 1 by a2.z, but only where the normal points up; the dot
                // times 20 saturates at a dot of 0.05.
                float num7 = value.heightData[i, j] + (1f - value.heightData[i, j]) * a2.z * Mathf.Clamp01(Vector3.Dot(inputs[6].normalData[i, j], vector) * 20f);
                float value3 = heightfield.heightData[i, j] - heightfield.heightData[i, j] * a2.y;
                heightfield.heightData[i, j] = Mathf.Clamp01(value3) * 0.1f * Mathf.Clamp01(num7) + num6;
                float num8 = Mathf.Clamp(
                    Mathf.Clamp01(inputs[0].worldPosData[i, j].z * 50f) * num7 * 0.5f, 0f, 0.25f);
                a2 = Vector.DistortStepped(ref heightfield.heightData, i, j,
                    new Vector(num8));
                float num9 = heightfield2.heightData[i, j] + a2.x * heightfield2.heightData[i, j] +
                             a2.y * (1f - heightfield2.heightData[i, j]);
                num9 = Mathf.Clamp01(
                    num9 / 2.25f * Mathf.Clamp01(worldPosData.z * 50f));

                double value4 = Math.Sqrt(
                    Math.Pow(0.5, 2.0) + Math.Pow(
                        (Math.Max(Mathf.Clamp01(Mathf.SmoothStep(0f, 1f, inputs[6].worldPosData[i, j].z)),
                            (float)low) - low) / (high - low), 2.0));
                float num10 = Mathf.Clamp01((float)midpoint - (float)value4) * 5f;
                a2 = Vector.Distort(ref heightfield.heightData, i, j, new Vector(num4), new Vector(0.5f));
                float num11 = a2.x * 2f - 1f + 1f;
                double num12 = Math.Pow(Math.Abs(num11 - (1.0 - (double)a2.y)), 2.0);
                float num13 =
                    Mathf.Clamp01(1f - 0.5f * Mathf.Tanh(((float)num12 - 1f) * 4f) + 0.5f);
                float num14 =
                    Mathf.Clamp01(1f - 0.5f * Mathf.Tanh(((float)num12 - 1f) * 10f) + 0.5f);
                num14 = math.Flow(num14, 0.25);
                num13 = (float)(((1f - Math.Sqrt(Math.Pow(num13, 2.0))) * Mathf.Clamp01(worldPosData.y * 50f) * Mathf.Clamp01(num7) - num13 * 2f *
                         (1f - heightfield.heightData[i, j])) * num10);
                num14 = (float)(((1f - Math.Sqrt(Math.Pow(num14, 2.0))) * Mathf.Clamp01(worldPosData.y * 100f) * Mathf.Clamp01(num7) - num14 * 2f *
                         (1f - heightfield.heightData[i, j])) * num10);

                a2 = Vector.DistortStepped(ref heightfield.heightData, i, j, new Vector(num8));
                float num15 = heightfield2.heightData[i, j] + a2.y * heightfield2.heightData[i, j] +
                              a2.x * (1f - heightfield2.heightData[i, j]);
                num15 = Mathf.Clamp01(
                    num15 / 2.25f * Mathf.Clamp01(worldPosData.z * 50f));
                output.worldPosData[i, j] =
                    new Vector(
                        0.8f * (clutTriple.Value4.GetValue((double)num9, 0.5).r - 0.5f) *
                        clutTriple.Value4.GetValue((double)num15, 0.5).r + 0.5f,
                        Mathf.Clamp01(num5 * 0.25f +
                                      0.375f * Mathf.Clamp01(
                                          heightfield.heightData[i, j] + 0.15f * num2 - num14)),
                        Mathf.Clamp01(0.425f * Mathf.Clamp01(num5 + 0.1f * num2) +
                                      0.575f * Mathf.Clamp01(num5 + 1.5f * Mathf.Clamp01(num + value2) * num3)));
                // Both coordinates are remapped from 0..1 to 0.5..1 before the two-dimensional
                // lookup in the second palette table, so a num9 of 0 samples at 0.5.
                output.heightData[i, j] = (float)clutTriple.Value5.GetValue((float)(num9 * 0.5 + 0.5), (float)(num15 * 0.5 + 0.5));
            }

            // Progress counts completed rows, from 1 through Resolution.
            settings.UpdateProgress(i + 1);
        }

        return true;
    }
}
