/*
 * Builds a distance-based slope from the input heightmap using one of two methods chosen by
 * Method. For the enum's zero value, NormalizeProcessor remaps the input using falloff and
 * threshold, and the result is inverted. It can then be multiplied by the input, or by its
 * inverse, and inverted again. Any other value hands the work to Morph.DistanceRT with directions,
 * skew, angle, jitter and seed. UpdateUI shows each method's own parameters and hides the others.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Rises the terrain to form a slope based on the row/columns.
/// </summary>
[Family(kFamilyTransform)]
[Name("Distance")]
[ShortCode("rt")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.LOCAL)]
public class Distance : Node
{
    /// <summary>
    /// mode backs the Method property and shape backs the Mode property.
    /// </summary>
    private DistanceMode mode = DistanceMode.RT;
    private DistanceRTStyle shape;
    private int directions = 3;
    private float skew;
    private float angle;
    private float angularJitter;
    private float falloff = 0.5f;
    private float falloffJitter;
    private float threshold = 0.5f;
    private bool invertInput;
    private bool invertOutput;
    private bool multiplyByInput;
    private int seed = Global.GetRandomSeed();

    public Distance()
    {
        Name = "Distance";
    }

    [Parameter(Parameters.Combo, DistanceMode.RT)]
    public DistanceMode Method
    {
        get => mode;
        set => mode = value;
    }

    [Parameter(Parameters.Combo, DistanceRTStyle.Asterisk)]
    public DistanceRTStyle Mode
    {
        get => shape;
        set => shape = value;
    }

    [Parameter(3, 1, 24)]
    public int Directions
    {
        get => directions;
        set => directions = value;
    }

    [Parameter(0, -1f, 1f)]
    public float Skew
    {
        get => skew;
        set => skew = value;
    }

    [Parameter(0, 0f, 360f)]
    public float Angle
    {
        get => angle;
        set => angle = value;
    }

    [Parameter(0, 0, 2)]
    public float AngularJitter
    {
        get => angularJitter;
        set => angularJitter = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Falloff
    {
        get => falloff;
        set => falloff = value;
    }

    [Parameter(0.5f, 0f, 1f)]
    public float Threshold
    {
        get => threshold;
        set => threshold = value;
    }

    [Parameter(0, 0, 1)]
    public float FalloffJitter
    {
        get => falloffJitter;
        set => falloffJitter = value;
    }

    [Group("Options")]
    [Parameter]
    public bool InvertInput
    {
        get => invertInput;
        set => invertInput = value;
    }

    [Parameter]
    public bool InvertOutput
    {
        get => invertOutput;
        set => invertOutput = value;
    }
    
    [Parameter]
    public bool MultiplyByInput
    {
        get => multiplyByInput;
        set => multiplyByInput = value;
    }

    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => seed;
        set => seed = value;
    }

    internal override void UpdateUI()
    {
        // Everything except Threshold and MultiplyByInput belongs to the DistanceRT path, which is
        // used when Method is non-zero.
        var method = Method != 0;
        VisibilityTable[nameof(Directions)] = method ? true : false;
        VisibilityTable[nameof(Skew)] = method ? true : false;
        VisibilityTable[nameof(Angle)] = method ? true : false;
        VisibilityTable[nameof(AngularJitter)] = method ? true : false;
        VisibilityTable[nameof(FalloffJitter)] = method ? true : false;
        VisibilityTable[nameof(Mode)] = method ? true : false;
        VisibilityTable[nameof(Seed)] = method ? true : false;

        VisibilityTable[nameof(Threshold)] = !method;
        VisibilityTable[nameof(MultiplyByInput)] = !method;
    }

    internal override void Build()
    {
        Map? output;
        if (Method == 0)
        {
            var data = GetInputMap(kPortInput)!.ToArray();
            var normalizeProcessor = new NormalizeProcessor();
            // Resolution.X is used as the grid width, and Resolution.X times Falloff is used as a
            // distance, so 1024 at Falloff 0.5 gives 512. The input flag is passed negated.
            var remap = normalizeProcessor.Process(data!, context.Resolution.X, context.Resolution.X * Falloff, Threshold, !InvertInput, InvertOutput, true);
            output = Transforms.Invert(remap);
            
            if (MultiplyByInput)
            {
                // The remapped result is inverted back before multiplying, and the product is
                // inverted again, so MultiplyByInput scales the remap before the final inversion.
                output = Transforms.Invert(Multiply(output.ToArray(), data, context.Resolution.X, InvertInput));
            }
        }
        else
        {
            output = Morph.DistanceRT(GetInputMap(kPortInput)!, Mode, Directions, Skew, Angle, AngularJitter, Falloff, FalloffJitter, InvertInput, InvertOutput, Seed);
        }

        Commit(output, true, false);
    }
    
    /// <summary>
    /// Returns the element-wise product of two row-major square grids of side resolution. When
    /// invertData2 is set, each value of data2 is first replaced by 1 − v, so 0.8 and 0.25 give 0.8
    /// × 0.75 = 0.6. Rows run in parallel, and each row is stepped in Vector&lt;float&gt; chunks.
    /// </summary>
    static float[] Multiply(float[] data1, float[] data2, int resolution, bool invertData2)
    {
        var result = new float[data1.Length];
        var vectorSize = Vector<float>.Count; // Number of floats per vector
        if (invertData2)
        {
            Parallel.For(0, resolution, row =>
            {
                for (int col = 0; col < resolution; col += vectorSize)
                {
                    var v1 = new Vector<float>(data1, row * resolution + col);
                    var v2 = new Vector<float>(data2, row * resolution + col);
                    v2 = Vector<float>.One - v2;
                    (v1 * v2).CopyTo(result, row * resolution + col);
                }
            });
        }
        else
        {
            Parallel.For(0, resolution, row =>
            {
                for (int col = 0; col < resolution; col += vectorSize)
                {
                    var v1 = new Vector<float>(data1, row * resolution + col);
                    var v2 = new Vector<float>(data2, row * resolution + col);
                    (v1 * v2).CopyTo(result, row * resolution + col);
                }
            });
        }

        return result;
    }
}
