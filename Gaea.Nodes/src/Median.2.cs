/*
 * Smooths the input heightfield with MedianFilter.ResolutionIndependent. The Strength setting and
 * Iterations together produce a single factor, which is passed to the filter along with the chosen
 * Quality. The filter works on a copy of the input, and its result becomes the node's output.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Enums;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;

#nullable disable

namespace DalsaTec.Gaea.Nodes;

[Family("Blur")]
[Name("Median")]
[Toolbox(NodeCategory.Patterns)]
[Classification(Classification.Erosion)]
[ShortCode("md")]
public class Median : Node
{
    private MedianStrength strength;
    private MedianFilter.MedianQuality quality;
    private int iterations = 1;
    public Median()
    {
        this.Name = string.Intern("Median");
    }

    
    [Parameter(Parameters.Enum, MedianStrength.X1, 0.0f, 1f)]
    public MedianStrength Strength
    {
        get => this.strength;
        set => this.strength = value;
    }

    
    [Parameter(1f, 1f, 50f)]
    public int Iterations
    {
        get => this.iterations;
        set => this.iterations = value;
    }

    
    [Parameter(Parameters.Enum, MedianFilter.MedianQuality.Smooth, 0.0f, 1f)]
    public MedianFilter.MedianQuality Quality
    {
        get => this.quality;
        set => this.quality = value;
    }

    internal override void Build()
    {
        Map map = this.In.As<MountainMap>().Map.Copy();
        int num;
        // Strength picks a base factor: X1 gives 1, X2 gives 3, X4 gives 5 and X8 gives 9. Any
        // other value falls back to 1.
        switch (this.Strength)
        {
            case MedianStrength.X1:
                num = 1;
                break;
            case MedianStrength.X2:
                num = 3;
                break;
            case MedianStrength.X4:
                num = 5;
                break;
            case MedianStrength.X8:
                num = 9;
                break;
            default:
                num = 1;
                break;
        }
        int factor = num;
        // Iterations multiplies the factor instead of looping the filter: X4 with 3 iterations
        // passes 15, and X8 at the maximum of 50 passes 450.
        map = MedianFilter.ResolutionIndependent(map, factor * Iterations, this.Quality, true);
        this.Commit(map, true, true);
    }
}
