using System;
using Gaea.Core.Enums;
using Gaea.Core.Types;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Extensions;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Properties;

namespace Gaea.Layers.Utility;

/// <summary>
/// Mixes map streams with other for visuals.
/// </summary>
[Serializable]
public class Mixer : LayerBase
{
    public Mixer() {
        Name = "Mixer";
        ClassKind = NodeClass.Color;
        HasClamp = true;
        Corners = 2;
        HasInverter = true;
    }
    
    /// <inheritdoc />
    public override void Unbake() {
        Clear();
        // UseOutputBases is switched on after Clear, so the Mixer preview uses output bases even
        // though other nodes' Clear turns them off.
        Outputs[0].UseOutputBases = true;
        Outputs[0].Data = Resources.SeedIndicatorMixer;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        // The pattern puts every version of 1 or above through Process_v1, so a newer saved
        // version still runs the v1 routine and anything below 1 returns false.
        return ProcessVersion switch {
            //  A case for each of the processing versions, ensuring that upsteam versions go to specific functions and
            //  eventually downstream versions fall through to lower versions in descending order.
            >= 1 => Process_v1(seed, input, output),
            //  Error condition.
            _ => false
        };
    }
}

/// <summary>
/// An all powerful node for adding details to an incoming erosion like directional deviations.
/// </summary>
[Serializable]
public class DirectionWarp : LayerBase
{
    #region Fields

    /// <summary>
    /// This field is never given a value in the constructor, which assigns the Resolution property
    /// instead.
    /// </summary>
    private int resolution;

    #endregion

    #region Constructors

    /// <summary>
    /// Basic constructor for a DirectionWarp node.
    /// </summary>
    public DirectionWarp()
    {
        Name           = "DWarp";
        ClassKind      = NodeClass.Adjustment;
        RandomSeed     = false;
        Alpha          = false;
        Resolution     = 1;
        Corners        = 2;
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorFWarp;
    }

    /// <inheritdoc />
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }

    #endregion
}

/// <summary>
/// A node for applying limitless directional warp deformations to incoming heightmaps.
/// </summary>
[Serializable]
public class FractalWarp : LayerBase
{
    private int resolution;
    
    public FractalWarp() {
        Name         = "Warp";
        ClassKind = NodeClass.Adjustment;
        Corners = 2;
        RandomSeed = false;
        Alpha = false;
        Resolution = 1;
        // DelayedExecute is set here and on AutoLevel and Placer, so this node is marked to be
        // deferred when the graph runs.
        DelayedExecute = true;
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorFWarp;
    }

    /// <inheritdoc />
    public override void Clear() {
        // Clear resets UseOutputBases only and deletes no cached data, so Unbake's resource image
        // replaces the output directly.
        Outputs[0].UseOutputBases = false;
    }

    /// <inheritdoc />
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying masked topology insertions to an incoming heightmap.
/// </summary>
[Serializable]
public class Insert : LayerBase
{
    public Insert() {
        Name           = "Insert";
        ClassKind      = NodeClass.Adjustment;
        HasClamp       = true;
        Corners        = 2;
        DisplayColors  = true;
        HasInverter    = true;
    }

    /// <inheritdoc />
    public override void Clear() {
        Outputs[0].UseOutputBases = false;
        // Size is deleted after the output flag is reset; Unbake depends on Clear running before
        // the preview image is assigned.
        Delete(Size);
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorInsert;
    }

    /// <summary>
    /// Process function.
    /// </summary>
    /// <returns>True, if successful; false, otherwise.</returns>
    /// <remarks>The data_local parameters should not be altered.</remarks>
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for taking in several streams and adjusting there settings before interpreting the final image.
/// </summary>
[Serializable]
public class MultiCombine : LayerBase
{
    public MultiCombine() {
        Name = "MultiCombine";
        ClassKind = NodeClass.Adjustment;
        Corners = 3;
        HasClamp = true;
        Alpha = true;
        Tooltip = "mc";
    }

    /// <inheritdoc />
    public override void Clear() {
        Outputs[0].UseOutputBases = false;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorMixer;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying absolute value operations to an incoming heightmap.
/// </summary>
[Serializable]
public class Abs : LayerBase
{
    public Abs() {
        Name = "Abs";
        ClassKind = NodeClass.Adjustment;
        Tooltip = "Threshold";
    }

    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorAbs;
    }

    /// <summary>
    /// Process function.
    /// </summary>
    /// <returns>True for success; false otherwise.</returns>
    /// <remarks>The data_local parameters should not be altered.</remarks>
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a vertex LUT to a heightmap.
/// </summary>
[Serializable]
public class Curve : LayerBase
{
    CurvePoint[] curve;
    
    public Curve() {
        Name = "Curve";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorCurve;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }

    /// <summary>
    /// Inerpolate a float value delineated by a series of points via curve.
    /// </summary>
    private float InterpolateCurve(float val)
    {
        //  If the curve has not been defined, return.
        if (curve == null)
            return val;
        // Values outside -0.01 to 1.01 pass through unchanged; the small margin lets slight
        // rounding overshoot still map to the curve ends.
        if (!val.IsInRange(-0.01f, 1.01f))
            return val;
        //  Loop through the curve values.
        if (val <= 0.0f) return curve[0].Position;
        // The points must be ordered by Value ascending, because the first point whose Value is at
        // least val is taken as the upper end of the segment; index 0 is skipped because it has no
        // previous point.
        for (int index = 0; index <= curve.Length - 1; ++index)
        {
            //  Match the value to the position. Inerpolate the position to the curve value and return.
            if (val <= curve[index].Value && index != 0)
                return Interpolate(val, curve[index - 1].Value, curve[index].Value, curve[index - 1].Position,
                    curve[index].Position);
        }
        // A value above the last point's Value takes the last point's Position.
        return curve[curve.Length - 1].Position;
    }
    
    /// <summary>
    /// Linear interpolation function. Faster than lerping for small values.
    /// </summary>
    /// <returns>Interpolated result in percentage.</returns>
    private static float Interpolate(float x, float x0, float x1, float y0, float y1) {
        // Example: with x=0.5, x0=0.4, x1=0.6, y0=0.2 and y1=0.8 the result is 0.2 + 0.1*0.6/0.2 =
        // 0.5. If x1 equals x0 the division gives infinity or NaN.
        return y0 + ((x - x0) * (y1 - y0) / (x1 - x0));
    }
}

/// <summary>
/// An all powerful node for adding details to an incoming erosion like directional deviations.
/// </summary>
[Serializable]
public class Displace : LayerBase
{
    // Fields
    private int[] rotateBacks = { 0, -90, 90, -180, 180 };
    /// <summary>
    /// The two arrays hold the same angles with their signs reversed, so each entry in rotateBacks
    /// undoes the entry at the same index in rotates.
    /// </summary>
    private int[] rotates = { 0, 90, -90, 180, -180 };

    /// <summary>
    /// Basic constructor for a displace node.
    /// </summary>
    public Displace()
    {
        Name      = "Displace";
        ClassKind = NodeClass.Adjustment;
        Corners   = 2;
        HasClamp = true;
        Alpha = true;
        Resolution = 1;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorDisplace;
    }

    /// <inheritdoc />
    public override void Clear()
    {
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// Automates the process of pushing a map's absolute minimum to 0 and maximum to 1 respectively.
/// </summary>
[Serializable]
public class AutoLevel : LayerBase
{
    public AutoLevel() {
        Name = "AutoLevel";
        ClassKind = NodeClass.Adjustment;
        DelayedExecute = true;
        Tooltip = "al";
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorAutoLevel;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a focused Gaussian Blur to an incoming heightmap.
/// </summary>
[Serializable]
public class Blur : LayerBase
{
    public Blur()
    {
        Name      = "Blur";
        ClassKind = NodeClass.Adjustment;
        Ports     = 3;
        Alpha = false;
    }
    
    /// <inheritdoc />
    public override void Clear() {
        // This removes the cached data held in the node's input member, not the input parameter
        // passed to Process.
        Delete(input);
        Outputs[0].UseOutputBases = false;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorBlur;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for clamping an incoming heightmap to a range between 0 and 1.
/// </summary>
[Serializable]
public class Clamp : LayerBase
{
    public Clamp() {
        Name = "Clamp";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorClamp;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node which combines two incoming streams together in various methods while affecting bases and indicators.
/// </summary>
[Serializable]
public class Combine : LayerBase
{
    public Combine() {
        Name = "Combine";
        ClassKind = NodeClass.Adjustment;
        Corners = 2;
        HasClamp = true;
        Alpha = true;
        Tooltip = "mixer combiner x";
    }

    public override void Clear()
    {
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorMixer;
    }
    
    /// <summary>
    /// This is private and is not called anywhere in this class.
    /// </summary>
    private void EnableIndicatorBlending() {
        IndicatorBlending = true;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a contrasting operation to an incoming heightmap.
/// </summary>
[Serializable]
public class Contrast : LayerBase
{
    public Contrast() {
        Name = "Contrast";
        ClassKind = NodeClass.Adjustment;
        HasInverter = true;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorContrast;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a noise reducing operation to an incoming heightmap.
/// </summary>
[Serializable]
public class Denoise : LayerBase
{
    public Denoise() {
        Name = "Denoise";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        CanOutputColor = true;
    }

    /// <inheritdoc />
    public override void Clear()
    {
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorDenoise;
    }

    /// <summary>
    /// Processing function.
    /// </summary>
    /// <returns>True for success; false otherwise.</returns>
    /// <remarks>The data_local parameters should not be altered.</remarks>
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a level of flipping to an incoming heightmap.
/// </summary>
[Serializable]
public class Flip : LayerBase
{
    public Flip() {
        Name = "Flip";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorFlip;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for exponentially adjusting a map streams values.
/// </summary>
[Serializable]
public class Gamma : LayerBase
{
    public Gamma() {
        Name = "Gamma";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        CanOutputColor = false;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorGamma;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a level of bias and gain manipulation to an incoming heightmap.
/// </summary>
[Serializable]
public class IntensityBias : LayerBase
{
    public IntensityBias() {
        Name = "BiasGain";
        ClassKind = NodeClass.Adjustment;
        HasInverter = true;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorBiasGain;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for taking the absolute reverse of an incoming stream in the range of 0 to 1.
/// </summary>
[Serializable]
public class Invert : LayerBase
{
    public Invert() {
        Name = "Invert";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorInvert;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for modifiable transformations for an incoming data stream.
/// </summary>
[Serializable]
public class Placer : LayerBase
{
    public Placer() {
        Name = "Transform";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        PickerMode = PickerMode.Placement;
        DelayedExecute = true;
    }

    public override void Clear() {
        Outputs[0].UseOutputBases = false;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorPlacer;
    }

    /// <summary>
    /// Picking in the viewport places the node at the picked x and y with a third argument of 1.
    /// </summary>
    internal override void OnPick(float x, float y) => this.SetPosition(x, y, 1f);

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a healing operation to an incoming heightmap.
/// </summary>
[Serializable]
public class Reconstruct : LayerBase
{
    public Reconstruct() {
        Name = "Heal";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        CanOutputColor = false;
        // Ports is 2 here, as on Threshold, NormalMap and SatMaps, and 3 on Blur; the value sets
        // how many input ports the node shows.
        Ports = 2;
    }
    
    public override void Clear()
    {
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorReconstruct;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for applying a level of sharpening to the incoming heightmap.
/// </summary>
[Serializable]
public class Sharpen : LayerBase
{
    public Sharpen() {
        Name = "Sharpen";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        CanOutputColor = true;
    }

    /// <inheritdoc />
    public override void Clear() {
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorSharpen;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}

/// <summary>
/// A node for clamping an incoming heightmap to a range between two inputs.
/// </summary>
[Serializable]
public class Threshold : LayerBase
{
    public Threshold() {
        Name = "Threshold";
        ClassKind = NodeClass.Adjustment;
        Alpha = true;
        Ports = 2;
    }
    
    /// <inheritdoc />
    public override void Clear()
    {
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorThreshold;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        //  Determine algorithm version:
        int version = ProcessVersion;
        if (version >= 1) {
            return Process_v1(seed, input, output);
        }
        //  Error condition.
        return false;
    }
}
