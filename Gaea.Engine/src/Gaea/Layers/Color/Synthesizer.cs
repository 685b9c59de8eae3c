/*
 * Blends the first input's heights toward a noise-displaced copy of themselves. The per-cell blend
 * weight comes from a height threshold, cutouts, an optional mask from the second input and random
 * jitter. Parameters are read once into a fixed array, and three Perlin maps are fetched before
 * rows run in parallel. Each row writes only its own cells of the output. The local property is a
 * second name for Params.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;
using A;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Color;

[Serializable]
public class Synthesizer : LayerBase
{
    private ParamList dz;
    
    public Synthesizer()
    {
        Name = "Synth";
        NodeType = NodeClass.Color;
        DisableInputs = false;
        EditorName = "Gaea.UI.Editors.SynthEditorEx";
    }

    public ParamList local
    {
        get => Params;
        set => Params = value;
    }

    public override void Initialize()
    {
        NodeOutput.OutputStructure all = GetFilteredInput(t => t.Type != PinType.Filter);
        all.SourceOutput = NodeOutput.OutputType.All;
        CompleteInputStructure(ref all);
    }
    
    public override bool ModificationCustomLayer(FZA settings, ref Heightfield[] inputs, ref Heightfield output)
    {
        // The local function reads these by position, p[0] through p[12] in the order listed, so
        // reordering them breaks it. Inflection is scaled to thousandths and Detail to hundredths.
        var p = new float[13]
        {
            Params.GetFloat("Inflection") * 0.001f,
            Params.GetFloat("Steepness"),
            Params.GetFloat("Base Steepness"),
            Params.GetFloat("Detail") * 0.01f,
            Params.GetFloat("Layer Cutout"),
            Params.GetFloat("Height Cutout"),
            Params.GetFloat("Slope Cutout"),
            Params.GetFloat("Alt Gain"),
            Params.GetFloat("Alt Height"),
            Params.GetFloat("Alt Shift"),
            Params.GetFloat("Alt Waviness"),
            Params.GetFloat("Rand Gain"),
            Params.GetFloat("Rand Height")
        };
        var mapM = NoiseLibV2.GetPerlinPadded(settings, 100);
        var mapD = NoiseLibV2.GetPerlinPadded(settings, 200);
        var mapW = NoiseLibV2.GetPerlinPadded(settings, 300);
        float cutLow = Params.GetFloat("Low Cutout") * 0.01f;
        float cutHigh = Params.GetFloat("High Cutout") * 0.01f;
        // Low Cutout 30 and High Cutout 80 give cutLow 0.3, cutHigh 0.8, inv 2 and cutBase 0.3^0.2
        // ≈ 0.79. Equal low and high cutouts make inv infinite.
        float cutBase = Mathf.Pow(cutLow, 0.2f);
        float inv = 1f / (cutHigh - cutLow);
        float invBase = 1f / (1f - cutBase);
        // These are copies of the ref parameters, because a local function cannot capture ref
        // parameters.
        Heightfield[] sources = inputs;
        Heightfield target = output;

        float lerp(float x, float y, float a)
        {
            return x * (1f - a) + y * a;
        }
        void process(int row)
        {
            // Every row gets the same constant shift, drawn from the range minus to plus "Alt
            // Shift" with the seed alone.
            float value = Mathf.Lerp(-p[9], p[9], new Random(settings.Seed).NextFloat());
            // The jitter is seeded per row from the seed and the row index, so each row draws its
            // own sequence and the output stays repeatable regardless of thread scheduling.
            var random = new Random(settings.Seed + row);
            for (int x = 0; x < target.Resolution; x++)
            {
                // Arrays are indexed [x, row], so each parallel task touches a single second-index
                // slice.
                float height = sources[0].heightData[x, row];
                float noiseM = mapM.GetValue(x, row);
                float noise = p[3] * noiseM;
                float noiseD = Mathf.Pow(p[10], 2.5f) * mapD.GetValue(x, row);
                float noiseW = 0.5f * p[10] * mapW.GetValue(x, row);
                // Height 0.6, inflection 0.5, no noise and steepness 2 give 0.1·2 + 0.5 = 0.7.
                // Below steepness 0.5, an extra term is added that grows as (1 - 2·steepness).
                float amount = (height - p[0] + noise) * p[1] + 0.5f;
                if (p[1] < 0.5f)
                {
                    amount += ((p[0] - 0.5f) * 2f + noise) * (1f - p[1] * 2f);
                }
                amount = Mathf.Clamp(amount, 0f, 1f);
                var num16 = height * (1f + noiseM - noiseD) - noiseW;
                // A positive Layer Cutout fades amount by a tanh step. The step reaches 0.5 where
                // height plus noise sits half a Layer Cutout above Height Cutout.
                if (p[4] > 0f)
                {
                    float v = (height - p[5] + noise) / p[4] * 2f;
                    float f = 0.5f * Mathf.Tanh((v - 1f) * 3f) + 0.5f;
                    amount = Mathf.Clamp(amount, 0f, 1f) * f;
                }
                // Ramps amount from 0 at cutLow to full at cutHigh; with the values above, a
                // height of 0.55 keeps half.
                if (cutHigh < 1f)
                {
                    float v2 = (sources[0].heightData[x, row] - cutLow) * inv;
                    amount *= Mathf.Clamp(v2, 0f, 1f);
                }
                // Then fades it out from cutBase upward; with cutBase ≈ 0.79, invBase is about
                // 4.7, so heights of about 1 remove it fully.
                if (cutLow > 0f)
                {
                    float v3 = (sources[0].heightData[x, row] - cutBase) * invBase;
                    amount *= 1f - Mathf.Clamp(v3, 0f, 1f);
                }
                // A nonzero Slope Cutout reads the second input, so that input must be connected.
                // The sign chooses whether the mask follows the input or one minus it, and NaN
                // cells leave amount unchanged.
                if (p[6] < 0f)
                {
                    var num17 = 1f + noiseM - noiseD;
                    var num18 = num17 * (-p[6]) * 8f;
                    var num19 = 1f + num18 * 0.01f;
                    var ann = sources[1].heightData[x, row];
                    var num20 = 0f;
                    if (!float.IsNaN(ann))
                    {
                        num20 = (ann + num18 * (0.01f - noise)) * num19 + num17 * num19 * 0.01f - noiseW;
                    }
                    amount = lerp(amount, 1f, Mathf.Clamp(num20, 0f, 1f));
                }
                else if (p[6] > 0f)
                {
                    var num21 = p[6] * 0.01f;
                    var num22 = 1f + noise - noiseD;
                    var num23 = num21 * 8f;
                    var num24 = 1f + num23 * 0.01f;
                    var ann2 = sources[1].heightData[x, row];
                    var num25 = 0f;
                    if (!float.IsNaN(ann2))
                    {
                        num25 = (1f - ann2 + num23 * (0.01f - noiseM)) * num24 + num21 - num22 * num24 * 0.01f + noiseW;
                    }
                    amount = lerp(amount, 1f, Mathf.Clamp(num25, 0f, 1f));
                }
                // Alt Height lowers amount where the M noise is strong, by p[8]·noiseM².
                amount *= 1f - p[8] * (noiseM * noiseM);
                // With a positive Rand Gain, a spread is drawn between Rand Gain and Rand Height.
                // amount then moves to a random point within that spread around itself, clamped to
                // 0..1.
                if (p[11] > 0f)
                {
                    float a = (float)random.NextAll() * (p[12] - p[11]) + p[11];
                    float minValue = Mathf.Clamp(amount - a, 0f, 1f);
                    float maxValue = Mathf.Clamp(amount + a, 0f, 1f);
                    amount = Mathf.Lerp(minValue, maxValue, random.NextFloat());
                }
                float num26 = height + p[7] * noiseM * num16 * (1f - height);
                float noise2 = value + p[10] * noiseW;
                // An amount of 0 keeps the source height, and 1 takes the displaced height in
                // full.
                target.heightData[x, row] = lerp(sources[0].heightData[x, row], num26 + p[10] * noiseD * (1f - num26) + noise2, Mathf.Clamp(amount, 0f, 1f));
            }
        }

        settings.UpdateProgress(0);
        // Progress is reported only as 0 here, not per row.
        Parallel.For(0, output.Resolution, process);

        local = Params;
        return true;
    }
}
