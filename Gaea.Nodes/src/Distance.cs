/*
 * Turns a heightmap into a distance field measured from region edges, using one of two methods
 * chosen by Method. The precise path flattens the input into a float array, runs it through ig.cxf
 * with a threshold and a falloff scaled to the map width, and can multiply the result by the
 * original data through Multiply. The RT path hands the style, direction, skew, angle and jitter
 * settings to Morph.DistanceRT instead. UpdateUI keeps the visible parameters in step with the
 * chosen method.
 */
#region Using Directives

using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using Node = DalsaTec.Gaea.Engine.Fx.Node;
using Port = DalsaTec.Gaea.Engine.Fx.Port;

#endregion

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Computes distances of closed regions to edges and breaks.
/// </summary>
[Family("Transform")]
[Name("Distance")]
[ShortCode("rt")]
[Toolbox(NodeCategory.Adjust)]
[Classification(Classification.Process)]
public class Distance : Node
{
    private DistanceMode bDetectionMode = DistanceMode.RT;
    private DistanceRTStyle bStyle;
    private int bDirections = 3;
    private float bSkew;
    private float bAngle;
    private float bAngularJitter;
    private float bFalloff = 0.5f;
    private float bThreshold = 0.5f;
    private float bFalloffJitter;
    private bool bInvertInput;
    private bool bInvertOutput;
    private bool bMultiplyByInput;
    private int bSeed = Global.GetRandomSeed();

    /// <summary>
    /// Initializes a new instance of the <see cref="Distance"/> class.
    /// </summary>
    public Distance()
    {
        Name = "Distance";
    }

    /// <summary>
    ///     The method by which to calculate the distance.
    /// </summary>
    [Parameter(Parameters.Enumeration, DistanceMode.RT, 0, 1)]
    public DistanceMode Method
    {
        get => bDetectionMode;
        set => bDetectionMode = value;
    }


    /// <summary>
    ///     What kind of distance shape is used when detecting distances.
    /// </summary>
    [Parameter(Parameters.Enumeration, DistanceRTStyle.Asterisk, 0, 1)]
    public DistanceRTStyle Mode
    {
        get => bStyle;
        set => bStyle = value;
    }

    /// <summary>
    ///     The number direction vectors are used when calculating the distance.
    /// </summary>
    [Parameter(3, 1, 24)]
    public int Directions
    {
        get => bDirections;
        set => bDirections = value;
    }

    /// <summary>
    ///     Reshapes distance calculation along either the x (left -> right) (-1 -> 1).
    /// </summary>
    [Parameter(0, -1, 1)]
    public float Skew
    {
        get => bSkew;
        set => bSkew = value;
    }

    /// <summary>
    ///     An offset to the first direction. This reshapes the output starting direction.
    ///     All other values are evenly distributed accordingly.
    /// </summary>
    [Parameter(0, 0, 360f)]
    public float Angle
    {
        get => bAngle;
        set => bAngle = value;
    }

    /// <summary>
    ///     Adds an amount of jitter to each rotation. The Jitter itself is a random rotation, although multiplied by this value.
    /// </summary>
    [Parameter(0, 0, 2)]
    public float AngularJitter
    {
        get => bAngularJitter;
        set => bAngularJitter = value;
    }

    /// <summary>
    ///     The falloff from the edge of the structure to its threshold for sensing.
    /// </summary>
    [Parameter(0.5f, 0, 1)]
    public float Falloff
    {
        get => bFalloff;
        set => bFalloff = value;
    }

    /// <summary>
    ///     Threshold value to use when calculating the distance.
    /// </summary>
    [Parameter(0.5f, 0, 1)]
    public float Threshold
    {
        get => bThreshold;
        set => bThreshold = value;
    }

    /// <summary>
    ///     The amount of jitter to use when calculating the falloff from edge to threshold.
    /// </summary>
    [Parameter(0, 0, 1)]
    public float FalloffJitter
    {
        get => bFalloffJitter;
        set => bFalloffJitter = value;
    }

    /// <summary>
    ///     Inverts the input prior to sensing.
    /// </summary>
    [Parameter]
    [Group("Options")]
    public bool InvertInput
    {
        get => bInvertInput;
        set => bInvertInput = value;
    }

    /// <summary>
    ///     Inverts the output of the distance sensing.
    /// </summary>
    [Parameter]
    public bool InvertOutput
    {
        get => bInvertOutput;
        set => bInvertOutput = value;
    }

    /// <summary>
    ///     Multiples output with original input.  Allows for a distance based sensing that can be then applied to pull input data
    ///     into identified locations.
    /// </summary>
    [Parameter]
    public bool MultiplyByInput
    {
        get => bMultiplyByInput;
        set => bMultiplyByInput = value;
    }

    /// <summary>
    ///     A deterministic seed.
    /// </summary>
    [Parameter(Parameters.Seed)]
    public int Seed
    {
        get => bSeed;
        set => bSeed = value;
    }

    /// <summary>
    /// Precise mode hides every RT-only setting and shows InvertInput and InvertOutput; RT mode
    /// does the reverse for those two.
    /// </summary>
    internal override void UpdateUI()
    {
        bool precise = Method == DistanceMode.Precise;
        VisibilityTable["Mode"] = precise ? false : true;
        VisibilityTable["Directions"] = precise ? false : true;
        VisibilityTable["Skew"] = precise ? false : true;
        VisibilityTable["Angle"] = precise ? false : true;
        VisibilityTable["AngularJitter"] = precise ? false : true;
        VisibilityTable["Falloff"] = true;
        VisibilityTable["FalloffJitter"] = precise ? false : true;
        VisibilityTable["InvertInput"] = precise;
        VisibilityTable["InvertOutput"] = precise;
    }

    internal override void Build()
    {

        Map? result;
        if (Method == DistanceMode.Precise)
        {
            // The flat input is kept so that MultiplyByInput can reuse it after processing.
            float[] data = In.ToArray();
            MorphologyFilter doProcessor = new();
            // The falloff is turned into pixels, e.g. 1024 × 0.5 = 512. The flag passed is the
            // negation of InvertInput, and InvertOutput is passed as given.
            var processedData = doProcessor.DistanceTransform(data, context.Resolution.X, context.Resolution.X * Falloff, Threshold, InvertInput == false, InvertOutput, true);
            result = processedData.ToMap();
            if (MultiplyByInput)
            {
                // Multiplies by the original input, or by one minus the input when InvertInput is
                // set: a result of 0.8 over an input of 0.25 gives 0.2, or 0.6 when inverted.
                result = Multiply(result.ToArray(), data, context.Resolution.X, InvertInput).ToMap();
            }
        }
        else
        {
            // Only the precise path uses Threshold and MultiplyByInput; this path also uses Seed.
            result = Morph.DistanceRT(In, Mode, Directions, Skew, Angle, AngularJitter, Falloff, FalloffJitter, InvertInput, InvertOutput, Seed);
        }
        Commit(result);
    }

    /// <summary>
    /// Element-wise product of two square row-major grids, resolution × resolution in size, with
    /// data2 optionally replaced by 1 − data2. Rows run in parallel, and each row is processed in
    /// chunks of Vector&lt;float&gt;.Count floats. Each row writes only its own index range, so the
    /// parallel writes never overlap.
    /// </summary>
    private static float[] Multiply(float[] data1, float[] data2, int resolution, bool invertData2)
    {
        float[] result = new float[data1.Length];
        int vectorSize = Vector<float>.Count;
        if (invertData2)
        {
            Parallel.For(0, resolution, (row) =>
            {
                for (int col = 0; col < resolution; col += vectorSize)
                {
                    Vector<float> vecA = new Vector<float>(data1, row * resolution + col);
                    Vector<float> vecB = new Vector<float>(data2, row * resolution + col);
                    // Applies the inversion before the multiply, per lane.
                    vecB = Vector<float>.One - vecB;
                    (vecA * vecB).CopyTo(result, row * resolution + col);
                }
            });
            return result;
        }
        Parallel.For(0, resolution, (row) =>
        {
            for (int col = 0; col < resolution; col += vectorSize)
            {
                Vector<float> vecA = new Vector<float>(data1, row * resolution + col);
                Vector<float> vecB = new Vector<float>(data2, row * resolution + col);
                (vecA * vecB).CopyTo(result, row * resolution + col);
            }
        });
        return result;
    }
}
