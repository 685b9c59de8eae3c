using System;
using System.Numerics;
using System.Threading.Tasks;
using Gaea.Core.Types;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Math;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Properties;

namespace Gaea.Layers.Color;

/// <summary>
/// A node for adjusting the brightness and contrast of incoming heightmaps.
/// </summary>
[Serializable]
public class BrightnessContrast : LayerBase
{
    public BrightnessContrast() {
        Name = "BrightnessContrast";
        ClassKind = NodeClass.Color;
        Alpha = true;
        DisplayColors = true;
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
        // Any version of 1 or above runs Process_v1; anything below 1 returns false as the error
        // case.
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
/// A quick and easy coloring node for adding distinct color layers with basic settings.
/// </summary>
[Serializable]
public class QuickColor : LayerBase
{
    public QuickColor() {
        Name = "QuickColor";
        ClassKind = NodeClass.Color;
        Tooltip = "qc";
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorColor;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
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
/// An advanced colorizing node for applying image based post processing effects to incoming streams.
/// </summary>
[Serializable]
public class ColorFx : LayerBase
{
    public ColorFx() {
        Name = "ColorFx";
        ClassKind = NodeClass.Color;
        Tooltip = "cf cfx";
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorColor;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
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
/// A color manipulation node for interchanging Hue, Saturation and Lightness combinations.
/// </summary>
[Serializable]
public class HSL : LayerBase
{
    public HSL()
    {
        Name = "HSL";
        ClassKind = NodeClass.Color;
        DisplayColors = true;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorHSL;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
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
/// A node for computing X and Y normals in a stream based on the heightmap, substituting color with normals.
/// </summary>
[Serializable]
public class NormalMap : LayerBase
{
    public NormalMap() {
        Name = "Normal Map";
        ClassKind = NodeClass.Color;
        HasClamp = false;
        Ports = 2;
        Tooltip = "nm";
    }

    /// <inheritdoc />
    public override void Clear()
    {
    }
    
    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorNormalMap;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        return ProcessVersion switch {
            //  A case for each of the processing versions, ensuring that upsteam versions go to specific functions and
            //  eventually downstream versions fall through to lower versions in descending order.
            >= 1 => Process_v1(seed, input, output),
            //  Error condition.
            _ => false
        };
    }

    /// <summary>
    /// Generates a normal map from the incoming height map.
    /// The following height samples will be sampled from the current pixel contained in an incoming float array:
    /// 
    /// (u-v-1) (u-v) (u-v+1)
    /// (u-1)     u   (u + 1)
    /// (u+v-1) (u+v) (u+v+1)
    /// </summary>
    /// <param name="data">Incoming array of floats for computation.</param>
    /// <param name="resolution">The resolution of the incoming map.</param>
    /// <param name="heights_dimension">Boolean switch to feed height into vector dimensions.</param>
    /// <param name="up_direction">Boolean switch to indicate where the upwards direction of the normal points.</param>
    /// <param name="strength">The strength of the normals generated.</param>
    /// <returns>An array of vectors that make a normal map.</returns>
    public static Vector3[] ComputeNormalMap(float[] data, int resolution, bool heights_dimension, bool up_direction, float strength = 8)
    {
        // The result has data.Length entries, but only the first resolution*resolution of them are
        // filled before normalizing. The data should therefore be exactly resolution squared.
        var normalMap = new Vector3[data.Length];
        int last = data.Length - 1;

        //  First pass.
        Parallel.For(0, resolution * resolution, index => {
            //  U-axis.
            float x = (data[Math.Max(index - 1, 0)] - data[Math.Min(index + 1, last)])/2.0f;

            //  V-axis.
            float y = (data[Math.Max(index - resolution, 0)] - data[Math.Min(index + resolution, last)])/2.0f;
            
            // The fixed Z of 10 sets how flat the normals are: a difference of 10 in x tilts the
            // normal by 45 degrees. The strength, heights_dimension and up_direction parameters
            // are not used here.
            normalMap[index] = new Vector3(x, y, 10);
        });
        
        //  Normalize the map.
        Parallel.For(0, normalMap.Length, index => normalMap[index] = Vector3.Normalize(normalMap[index]));
            
        //  Return:
        return normalMap;
    }
}

/// <summary>
/// A node for taking in an R, G, B input stream and remapping each to a stream.
/// </summary>
[Serializable]
public class RGBExtractor : LayerBase
{
    public RGBExtractor() {
        Name = "RGBSplit";
        ClassKind = NodeClass.Color;
        Corners = 2;
        DisplayOverride = DisplayFormat.Mask;
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorRGB;
    }

    /// <inheritdoc />
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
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
/// A node which takes in an input and returns a gradient mapped LUT or Look Up Table to apply to the image.
/// </summary>
/// <remarks>CLUT = Color Lookup Table</remarks>
[Serializable]
public class CLUTer : LayerBase
{
    public CLUTer() {
        Name = "CLUTer";
        ClassKind    = NodeClass.Color;
        // The editor is given as a type name in a string, so renaming that editor class will not
        // show up as a compile error.
        Editor     = "Gaea.UI.Editors.CLUTerEditor";
    }

    /// <inheritdoc />
    public override void Unbake()
    {
        Clear();
        Outputs[0].Data = Resources.SeedIndicatorCLUT;
    }

    /// <inheritdoc />
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    public override bool Process(SeedWrapper seed, ref Heightfield[] input, ref Heightfield output)
    {
        // The same dispatch as the other color nodes: version 1 or above runs Process_v1, and
        // lower versions return false.
        return ProcessVersion switch {
            //  A case for each of the processing versions, ensuring that upsteam versions go to specific functions and
            //  eventually downstream versions fall through to lower versions in descending order.
            >= 1 => Process_v1(seed, input, output),
            //  Error condition.
            _ => false
        };
    }
}
