/*
 * One layer of a color composite, made of a texture source, a color source picked by type and a
 * mask source. Build turns the height map into a texture, colors it, then lets the mask blend that
 * color over the previous composite, returning only the blended map.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class CompositeLayer : IPropable
{
    private string _name;
    private int _index;
    private int _order;
    private ColorSourceType _type;
    private TextureSource _basePattern = new TextureSource();
    private ColorSource _colorSource;
    private MaskSource _maskSource = new MaskSource();

    public CompositeLayer()
    {
        
    }

    public CompositeLayer(ColorSourceType type)
    {
        SetType(type);
    }

    public string Name { get => _name; set => _name = value; }
    public int Index { get => _index; set => _index = value; }
    public int Order { get => _order; set => _order = value; }

    // texture properties
    public ColorSourceType Type { get => _type; set => _type = value; }
    public TextureSource Texture { get => _basePattern; set => _basePattern = value; }
    public ColorSource Color { get => _colorSource; set => _colorSource = value; }

    // mask properties
    public MaskSource Mask { get => _maskSource; set => _maskSource = value; }

    /// <summary>
    /// Sets Type and always replaces Color with a fresh instance of the matching subclass, so
    /// settings on the old color source are discarded; an unlisted type gets a plain ColorSource.
    /// </summary>
    public void SetType(ColorSourceType type)
    {
        Type = type;
        ColorSource colorSource;
        switch (type)
        {
            case ColorSourceType.Constant:
                colorSource = new ConstantColor();
                break;
            case ColorSourceType.Gradient:
                colorSource = new GradientColor();
                break;
            case ColorSourceType.CLUT:
                colorSource = new CLUTColor();
                break;
            case ColorSourceType.Lookup:
                colorSource = new LookupColor();
                break;
            case ColorSourceType.Bitmap:
                colorSource = new BitmapColor();
                break;
            default:
                colorSource = new ColorSource();
                break;
        }
        Color = colorSource;
    }

    public Map Build(Map height, Map previous)
    {
        // Color must be set before Build runs; the parameterless constructor leaves it unset.
        var texture = Texture.Build(height);
        // The texture, not the raw height, is what the color source receives as its height
        // argument.
        var color = Color.Build(texture, previous);

        (Map color, Map mask) mask = Mask.Process(height, color, previous);

        var result = mask.color;
        // Intermediates are disposed once the blend is done, so the caller owns only the returned
        // map.
        texture.Dispose();
        color.Dispose();
        mask.mask?.Dispose();

        return result;
    }
}
