/*
 * Produces the base texture map for a color layer. Build chooses by Type: Natural computes noise
 * from the height map, Custom fetches a stored bitmap by CustomSource, and Blobs, Regions, Peaks
 * or any other type return null.
 */
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.Erosion;
using DalsaTec.Gaea.Nodes.Modifiers;
using static DalsaTec.Gaea.Nodes.Noises;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class TextureSource : IPropable
{
    private TextureSourceType _type = TextureSourceType.Natural;
    private float _scale = 0.5f;
    private float _strength = 0.5f;
    float _power = 0.0f;
    /// <summary>
    /// Each new instance draws its own seed from Global.GetRandomSeed.
    /// </summary>
    private int _seed = Global.GetRandomSeed();
    private int _source = -1;

    [Parameter(Parameters.Enum, TextureSourceType.Natural, 0.0f, 1f)]
    public TextureSourceType Type
    {
        get => _type;
        set => _type = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Scale
    {
        get => _scale;
        set => _scale = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Strength
    {
        get => _strength;
        set => _strength = value;
    }

    [Parameter(0.0f, -1f, 1f)]
    public float Power
    {
        get => _power;
        set => _power = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => _seed;
        set => _seed = value;
    }

    [Parameter]
    [HiddenAttribute]
    public int CustomSource
    {
        get => _source;
        set => _source = value;
    }

    public Map Build(Map map)
    {
        switch (Type)
        {
            case TextureSourceType.Natural:
                return Natural(map);
            case TextureSourceType.Custom:
                // The null-conditional yields null when Layers.Bitmap returns null; CustomSource
                // defaults to -1.
                return Layers.Bitmap(CustomSource)?.Data;
            case TextureSourceType.Blobs:
            case TextureSourceType.Regions:
            case TextureSourceType.Peaks:
            default:
                return null;
        }
    }

    public Map Natural(Map map)
    {
        // The noise scale is derived from Scale as Scale × 0.1 + 0.1.
        float _scale = Scale;

        float _strength = Strength * 1f;

        // With the defaults Strength 0.5 and Scale 0.5 this passes 10 and 0.15.
        var texture = Texturize.TextureBase(map, _strength * 20, _scale * 0.1f + 0.1f, 0, 0, 200, Seed);
        texture = HeightCurve.DefaultCurve(texture);

        // The Strength-weighted profile is added and the sum rescaled to 0 to 1; at Strength 0 or
        // below this step is skipped.
        if (Strength > 0)
        {
            var profile = HeightCurve.DefaultCurve(Profiles.GraphicEQ(map.Resolution, 0.0f, 0.5f, 0.5f, 0.5f, 0.5f, 0.7f, 0.7f)) * Strength;
            texture += profile;
            HeightScaler.ScaleHeightToZeroOne(texture);
        }
        // Power, ranged -1 to 1 and defaulting to 0, is applied last, after any rescale.
        texture = Adjust.PowerLevel(texture, Power);

        return texture;
    }
}
