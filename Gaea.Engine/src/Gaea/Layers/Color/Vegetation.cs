/*
 * Produces a vegetation cover mask from a height input and a normal input. Two lookup tables are
 * first built by banding the heights, then rows run in parallel. Each cell's cover comes from
 * those tables, a curvature test across the slope, an optional height-difference term and random
 * jitter. Where cover remains and Slope Inf is positive, a slope test along the contour picks a
 * value from a gradient texture chosen by STR_Name. Cover and the slope mask go to
 * output.worldPosData, and the gradient value goes to output.heightData. Scratch arrays are rented
 * and returned in a finally block.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using A;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;

namespace Gaea.Layers.Color;

[Serializable]
public class Vegetation : LayerBase
{
    public Vegetation()
    {
        Name = "Vegetation";
        NodeType = NodeClass.Color;
        EditorName = "Gaea.UI.Editors.VegetationEditor";
        RequiresClear = false;
        OutputCount = 2;
        // Two inputs are required: sources[0] supplies heights and world positions, and sources[1]
        // supplies normals.
        MinInput = 2;
    }

    /// <summary>
    /// Bands the absolute height of settings[0]: up to indV1 is band 0, below indV2 band 1, 1 or
    /// more band 3, and anything else band 2. With indV1 0.2 and indV2 0.6, heights 0.1, 0.4, 0.8
    /// and 1.0 fall in bands 0, 1, 2 and 3. If indV2 is not above indV1, band 1 never occurs. The
    /// array is indexed by column only, so each row overwrites it and the result holds the last
    /// row's values.
    /// </summary>
    private static float[] BuildJumpTable(FZA settings, float indV1, float indV2, IReadOnlyList<float> values)
    {
        float[] array = new float[settings.Resolution];
        void processIndY(int indY)
        {
            for (int i = 0; i < settings.Resolution; i++)
            {
                float a = Mathf.Abs(settings[0].heightData[i, indY]);
                int num;
                if (a <= indV1)
                {
                    num = 0;
                }
                else if (a < indV2)
                {
                    num = 1;
                }
                else if (a >= 1f)
                {
                    num = 3;
                }
                else
                {
                    num = 2;
                }
                array[i] = values[num];
            }

            // Progress is reported once per row, in order.
            settings.UpdateProgress(indY + 1);
        }

        for (int indY = 0; indY < settings.Resolution; indY++)
        {
            processIndY(indY);
        }
        return array;
    }

    public override void Initialize()
    {
        // Only heightfield pins are taken as inputs, and caching is off.
        NodeOutput.OutputStructure all = GetFilteredInput(t => t.Type == PinType.Heightfield);
        all.SourceUnits = MapScaleType.Meters;
        all.SourceOutput = NodeOutput.OutputType.Color;
        all.AllowCache = false;
        CompleteInputStructure(ref all);
    }

    public override bool ModificationCustomLayer(FZA settings, ref Heightfield[] inputs,
        ref Heightfield output)
    {
        string text = Params.GetStr("STR_Name");
        int index = 0;
        // The first matching marker wins, in this order. A name with none of the markers uses
        // texture 0, as the rock marker does, and dirt and sand share texture 1.
        if (text.Contains("REF_GrassClus"))
        {
            index = 2;
        }
        else if (text.Contains("REF_DirtClus"))
        {
            index = 1;
        }
        else if (text.Contains("REF_RockClus"))
        {
            index = 0;
        }
        else if (text.Contains("REF_SnowClus"))
        {
            index = 3;
        }
        else if (text.Contains("REF_SandClus"))
        {
            index = 1;
        }
        SharpGradient ramTexture = CLUTLibrary.GetRAMTexture(index);
        // Both tables come from the same heights; only their thresholds and values differ.
        var array = BuildJumpTable(settings, Params.GetFloat("Jump 1"), Params.GetFloat("Jump 2"), Params.GetVector3("Values"));
        var array2 = BuildJumpTable(settings, Params.GetFloat("Y Jump 1"), Params.GetFloat("Y Jump 2"),
            Params.GetVector3("Y Values"));
        ArrayPool<float> shared = ArrayPool<float>.Shared;
        // Rented arrays may be longer than requested and hold stale data. They are cleared
        // before use.
        var array3 = shared.Rent(output.Resolution);
        var array4 = shared.Rent(output.Resolution);
        var array5 = shared.Rent(2);
        Array.Clear(array3, 0, array3.Length);
        Array.Clear(array4, 0, array4.Length);
        Array.Clear(array5, 0, array5.Length);
        Heightfield[] sources = inputs;
        Heightfield target = output;
        try
        {
            // array6 holds the curvature sample distance, its threshold and a fixed gain of 3.
            // array7 holds the slope sample distance and threshold. array8 holds the two random
            // bounds as fractions.
            var array6 = new float[3]
            {
                Params.GetFloat("Curvature Inf"),
                Params.GetFloat("Curvature Thr"),
                3f
            };
            var array7 = new float[2]
            {
                Params.GetFloat("Slope Inf"),
                Params.GetFloat("Slope Thr")
            };
            var array8 = new float[3]
            {
                Params.GetFloat("Rand 1") * 0.01f,
                Params.GetFloat("Rand 2") * 0.01f,
                Params.GetFloat("Rand Scale")
            };
            float value = Params.GetFloat("Height Diff");
            // Only a positive Height Diff enables that term, which also keeps the later division
            // by it away from zero.
            bool num2 = value > 0f;
            settings.UpdateProgress(0);
            void processIndRow(int indRow)
            {
                // value2 is drawn from the seed alone, the same for every row; the per-cell noise is
                // seeded per row, so rows differ and results stay reproducible under parallel
                // scheduling.
                float value2 = Mathf.Lerp(0.1f, 0.5f, (float)new Random(settings.Seed).NextAll());
                var random = new Random(settings.Seed + indRow);
                Vector ada = new Vector(0f, 0f, 0.5f);
                for (int i = 0; i < target.Resolution; i++)
                {
                    // Cells whose first cover estimate is not positive are skipped, so their
                    // output cells keep whatever they held on entry.
                    float num18 = Mathf.Clamp01(Vector.Dot(sources[1].normalData[i, indRow], ada) * array5[0] +
                                                array5[1] + math.Flow(sources[0].heightData[i, indRow], array[1],
                                                    array[2],
                                                    array[0], array[3], array[4], 1f - array2[indRow], array2[1],
                                                    array2[2], array2[0], array2[3], array2[4]));
                    if (!(num18 <= 0f))
                    {
                        Vector3 normal = sources[1].normalData[i, indRow];
                        // The normal is flattened to its horizontal direction so the two samples
                        // step across the slope. A vertical normal has zero magnitude and
                        // stays zero.
                        normal.z = 0f;
                        float magnitude = normal.magnitude;
                        if (magnitude > 0f)
                        {
                            normal.x /= magnitude;
                            normal.y /= magnitude;
                        }
                        normal.Normalize();
                        Vector3 p1 = sources[0].worldPosData[i, indRow] - normal * array6[0];
                        Vector3 p2 = sources[0].worldPosData[i, indRow] + normal * array6[0];
                        float value3 = sources[0].worldPosData[i, indRow].z - sources[0].SampleWorldPos(p1).z;
                        float value4 = sources[0].worldPosData[i, indRow].z - sources[0].SampleWorldPos(p2).z;
                        // This is the difference between how far the cell sits above each side
                        // sample, times the gain: drops of 0.1 and 0.3 give 3·0.2 = 0.6.
                        float a = Mathf.Clamp01(-value3 * array6[2] + value4 * array6[2]);
                        float a2 = Mathf.Clamp01(
                            Mathf.Clamp01((a - array6[1]) * array5[0] + array5[1], array6[1], 1f) / array6[1]);
                        a = Mathf.Clamp01(
                            math.Flow(a, array3[i], array4[i], array6[1], 0f, array6[1] / 2f, 0.8f, 1f - array6[1],
                                array6[1], 1f, 0f, 1f - array6[1] / 2f));
                        // Same expression as num18, recomputed here as the starting amount.
                        float amount = Mathf.Clamp01(Vector.Dot(sources[1].normalData[i, indRow], ada) * array5[0] +
                                                     array5[1] +
                                                     math.Flow(sources[0].heightData[i, indRow], array[1], array[2],
                                                         array[0],
                                                         array[3], array[4], 1f - array2[indRow], array2[1], array2[2],
                                                         array2[0], array2[3], array2[4]));
                        if (num2)
                        {
                            // With a2 0.5 and num5 1 the factor is lerp(0.5, 0.7, 1) = 0.7; at
                            // num5 0 it is 1 - a2.
                            float num5 = Mathf.Clamp01(sources[0].worldPosData[i, indRow].z - value2) / value;
                            amount = Mathf.Lerp(1f - a2, 0.4f + a2 * 0.6f, Mathf.Pow(num5, 2f)) * amount;
                        }

                        // A spread is drawn between the two random bounds, and amount moves to a
                        // random point within it: an amount of 0.5 with a spread of 0.1 lands
                        // between 0.4 and 0.6.
                        float noise = (float)random.NextAll() * (array8[0] - array8[1]) + array8[1];
                        float minValue = Mathf.Clamp(amount - noise, 0f, 1f);
                        float maxValue = Mathf.Clamp(amount + noise, 0f, 1f);
                        amount = Mathf.Lerp(minValue, maxValue, random.NextFloat());
                        // The slope test samples along the contour. The cross product of the
                        // normal with its horizontal direction lies across the slope, and samples
                        // are taken Slope Inf away on either side.
                        if (amount > 0f && array7[0] > 0f)
                        {
                            normal = sources[1].normalData[i, indRow];
                            Vector3 vector = new Vector3(0f, 0f, 1f);
                            Vector3 vector2 = new Vector3(sources[1].normalData[i, indRow].x,
                                sources[1].normalData[i, indRow].y, 0f);
                            vector2.z = 0f;
                            vector2.Normalize();
                            vector = Vector3.Cross(normal, vector2);
                            vector.Normalize();
                            // On a flat cell the horizontal direction is zero, so the offset is
                            // zeroed and both samples are taken at the cell itself.
                            if (vector2 == Vector3.Zero)
                            {
                                vector = new Vector3(0f, 0f, 0f);
                            }

                            Vector3 p3 = sources[0].worldPosData[i, indRow] + vector * array7[0];
                            Vector3 p4 = sources[0].worldPosData[i, indRow] - vector * array7[0];
                            float value5 = sources[0].worldPosData[i, indRow].z - sources[0].SampleWorldPos(p3).z;
                            float value6 = sources[0].worldPosData[i, indRow].z - sources[0].SampleWorldPos(p4).z;
                            // Sum of the absolute height changes along the contour, clamped to
                            // 0..1.
                            float a3 = Mathf.Clamp01(Mathf.Abs(value6) + Mathf.Abs(value5));
                            float a4 = Mathf.Clamp01(
                                (Mathf.Clamp01(a3, array7[1], 1f) - array7[1]) / Mathf.Abs(1f - array7[1]));
                            a3 = Mathf.Clamp01(
                                math.Flow(a3, array3[i], array4[i], array7[1], 0f, array7[1] / 2f, 0.8f, 1f - array7[1],
                                    array7[1], 1f, 0f, 1f - array7[1] / 2f));
                            // This branch writes the gradient value to heightData and 0.5, the
                            // slope mask and the cover to worldPosData. The other branch writes
                            // only cover, with zeros in x and y, and leaves heightData untouched.
                            target.heightData[i, indRow] = ramTexture.GetValue(Mathf.Clamp01(a3), 0);
                            target.worldPosData[i, indRow] =
                                new Vector3(0.5f, Mathf.Clamp01(a4), Mathf.Clamp01(amount));
                        }
                        else
                        {
                            target.worldPosData[i, indRow] = new Vector3(0f, 0f, Mathf.Clamp01(amount));
                        }
                    }
                }

                // Under Parallel.For rows finish in any order, so the reported values need not
                // rise steadily.
                settings.UpdateProgress(indRow + 1);
            }

            // Each row writes only its own cells of the output.
            Parallel.For(0, settings.Resolution, processIndRow);
        }
        finally
        {
            // Returning the arrays here gives them back to the pool even if a row throws.
            shared.Return(array3);
            shared.Return(array4);
            shared.Return(array5);
        }

        return true;
    }
}
