/*
 * Renders terrain lighting by passing the first input, the output and the parameters to
 * LightingCL.Compute, whose return value becomes the layer's result. An ambient-occlusion buffer
 * is kept between runs: it goes into Compute and comes back through an out argument. Process
 * reduces the Quality parameter to two modes and drops that buffer whenever the mode changes.
 */
using System;
using System.Runtime.ExceptionServices;
using A;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Vector3 = System.Numerics.Vector3;

namespace Gaea.Layers.Color;

[Serializable]
public class LightX : LayerBase
{
    /// <summary>
    /// Buffer handed to Compute and replaced through its out argument; Process sets it to null
    /// whenever the quality mode changes.
    /// </summary>
    private float[] ao;

    private string hash;

    /// <summary>
    /// -1 matches neither mode, so the first Process call always clears ao.
    /// </summary>
    private int oldQuality = -1;

    public LightX()
    {
        Name = "Light";
        NodeType = NodeClass.Render;
        EditorName = "Gaea.UI.Editors.LightEditor";
        IsRandom = true;
        RequiresHeightSource = false;
        ShowParameters = false;
        RequiresClear = false;
        DisplayOverride = DisplayFormat.Bitmap;
        MinInput = 3;
        OutputColors = LightOutputColor.CLUTSymmetric;
        IsNormalGenerator = true;
    }

    public override void Initialize()
    {
        NodeOutput.OutputStructure all = GetFilteredInput(t => t.Type != PinType.Filter);
        all.SourceOutput = NodeOutput.OutputType.All;
        // Input caching is turned off for this layer.
        all.AllowCache = false;
        CompleteInputStructure(ref all);
    }

    public override void Process()
    {
        // Quality 0 is one mode and any other value is the other: Quality 2 records mode 1 just as
        // Quality 1 does.
        if (Params.GetInt("Quality") == 0)
        {
            if (oldQuality != 0)
            {
                ao = null;
            }

            oldQuality = 0;
        }
        else
        {
            if (oldQuality != 1)
            {
                ao = null;
            }

            oldQuality = 1;
        }
    }

    [HandleProcessCorruptedStateExceptions]
    public override bool ModificationCustomLayer(FZA settings, ref Heightfield[] inputs,
        ref Heightfield output)
    {
        // Logs every lighting parameter along with the first input's stats before the compute
        // runs.
        inputs[0].LogStats($"Exposure: {Params.GetFloat("Exposure")}, Sunlight: {Params.GetFloat("Sunlight")}, Slope Shade: {Params.GetFloat("Slope Shade")}, Slope Shadow: {Params.GetFloat("Slope Shadow")}, Diffusion: {Params.GetFloat("Diffusion")}, Amb Occlusion Strength: {Params.GetFloat("Amb Occlusion Strength")}, Flat Ambient: {Params.GetFloat("Flat Ambient")}, Shadow Tint Brightness: {Params.GetFloat("Shadow Tint Brightness")}, Shadow Tint Intensity: {Params.GetFloat("Shadow Tint Intensity")}, Highlights Tint Brightness: {Params.GetFloat("Highlights Tint Brightness")}, Highlights Tint Intensity: {Params.GetFloat("Highlights Tint Intensity")}, Contrast: {Params.GetFloat("Contrast")}, Rotation: {Params.GetFloat("Rotation")}, Elevation: {Params.GetFloat("Elevation")}, Direction Lat: {Params.GetFloat("Direction Lat")}, Direction Long: {Params.GetFloat("Direction Long")}, Height Base: {Params.GetFloat("Height Base")}, Height Scale: {Params.GetFloat("Height Scale")}, Height Range: {Params.GetFloat("Height Range")}, Curv Thr: {Params.GetFloat("Curv Thr")}, Slope Floor: {Params.GetFloat("Slope Floor")}, Slope Ceil2: {Params.GetFloat("Slope Ceil2")}, Slope Dist: {Params.GetFloat("Slope Dist")}, Slope Pow2: {Params.GetFloat("Slope Pow2")}, Curve Dist: {Params.GetFloat("Curve Dist")}, Quality: {Params.GetInt("Quality")}");

        // Only a Quality of exactly 1 sets the flag passed to Compute.
        var num = 0;
        if (Params.GetInt("Quality") == 1)
        {
            num = 1;
        }

        // ao goes in as the previous buffer and comes back through out ao, so the next call reuses
        // it unless Process cleared it. Global_Range is passed as a two-component value.
        return LightingCL.Compute(inputs[0].AsCLObject("inputHF", settings), settings.Resolution, settings,
            output.AsCLObject("outHF", settings), ao, Params, out ao, num != 0,
            Params.GetVector2("Global_Range"));
    }

    private Vector3 GetPaletteVector(string key)
    {
        switch (Params.GetEnum<LightPalette>("Palette"))
        {
            case LightPalette.Random:
                return new Vector3((float)StringComparer.OrdinalIgnoreCase.GetHashCode(hash ?? string.Empty), 0f,
                    0f);
            case LightPalette.Solid:
                return new Vector3(Params.GetFloat(key), 0f, 0f);
            case LightPalette.Alpine1:
                return new Vector3(0f, 0f, 0f);
            case LightPalette.Alpine2:
                return new Vector3(1f, 0f, 0f);
            case LightPalette.Arid:
                return new Vector3(2f, 0f, 0f);
            case LightPalette.Desert:
                return new Vector3(3f, 0f, 0f);
            case LightPalette.Jungle:
                return new Vector3(4f, 0f, 0f);
            case LightPalette.Mars:
                return new Vector3(5f, 0f, 0f);
            case LightPalette.Moon:
                return new Vector3(6f, 0f, 0f);
            case LightPalette.Peaks:
                return new Vector3(7f, 0f, 0f);
            case LightPalette.Red:
                return new Vector3(8f, 0f, 0f);
            case LightPalette.Redwood:
                return new Vector3(9f, 0f, 0f);
            case LightPalette.Terrace:
                return new Vector3(10f, 0f, 0f);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
