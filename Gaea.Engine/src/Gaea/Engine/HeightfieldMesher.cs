/*
 * Keeps a square height grid together with arrays for errors, triangles, half-edges, candidates
 * and a queue, plus counters for them. Run, Optimize and Export, and the tuning properties, pass
 * the instance to static helpers. The constructor prepares the heights and derives the grid width
 * from the array length. It then hands over the target polygon count before any other member is
 * used.
 */
using NLog;
using System;
using System.Numerics;

namespace Gaea.Engine;

public class HeightfieldMesher
{
    /// <summary>
    /// Equals width - 1; for a 1025×1025 map it is 1024.
    /// </summary>
    internal int LastIndex;

    private int width;

    private float[] heights;

    private float[] errors;

    private int[] triangles;

    private int[] halfEdges;

    private int[] candidates;

    private int[] queue;

    private int triangleCount;

    private int halfEdgeCount;

    private int queueCount;

    private int pendingCount;

    private float errorScale = 1f;

    private float epsilon = 1E-08f;

    private int maxIterations = 1000;

    private float safetyRatio = 0.9f;

    private float optimizationRatio = 0.9f;

    /// <summary>
    /// Protected and static, so one logger, named after this class, is shared by all instances and
    /// subclasses.
    /// </summary>
    protected static Logger Log = LogManager.GetCurrentClassLogger();

    public float MaxError
    {
        get
        {
            return UHZ.C(this);
        }
        set
        {
            OHZ.C(this, value);
        }
    }

    public float SafetyThreshold
    {
        get
        {
            return FHZ.C(this);
        }
        set
        {
            NHZ.C(this, value);
        }
    }

    public int OptimizationThreshold
    {
        get
        {
            return BHZ.C(this);
        }
        set
        {
            WHZ.C(this, value);
        }
    }

    public float Accuracy
    {
        get
        {
            return LHZ.C(this);
        }
        set
        {
            JHZ.C(this, value);
        }
    }

    public float FinderAccuracy
    {
        get
        {
            return RKZ.C(this);
        }
        set
        {
            CKZ.C(this, value);
        }
    }

    public int TargetPolycount
    {
        get
        {
            return SKZ.C(this);
        }
        set
        {
            EKZ.C(this, value);
        }
    }

    internal float[] PrepareHeights(float[] source)
    {
        return AKZ.C(this, source);
    }

    private float ComputeError()
    {
        return TKZ.C(this);
    }

    public void Run()
    {
        ZKZ.C(this);
    }

    private void Step()
    {
        MKZ.C(this);
    }

    private void ProcessTriangle(int triangle)
    {
        PKZ.C(this, triangle);
    }

    public void Optimize()
    {
        VKZ.C(this);
    }

    private void Flush()
    {
        IKZ.C(this);
    }

    private void AddTriangle(int first, int second, int third, int firstEdge, int secondEdge, int thirdEdge)
    {
        QKZ.C(this, first, second, third, firstEdge, secondEdge, thirdEdge);
    }

    private void ReplaceTriangle(int first, int second, int third, int firstEdge, int secondEdge, int thirdEdge)
    {
        DKZ.C(this, first, second, third, firstEdge, secondEdge, thirdEdge);
    }

    public void Export(string path, int format = 0)
    {
        GKZ.C(this, path, format);
    }

    /// <summary>
    /// heightmap is taken by ref but only read here; the working array comes from PrepareHeights.
    /// </summary>
    public HeightfieldMesher(ref float[] heightmap, int targetPolycount = 65000)
    {
        heights = PrepareHeights(heightmap);
        // Width is the truncated square root of the prepared length. 1,050,625 values give 1025,
        // while a non-square length such as 1000 gives 31.
        int num = (int)Math.Sqrt(heights.Length);
        LastIndex = num - 1;
        width = num;
        // The target defaults to 65000. This call runs before the check below, so the comparison
        // sees the instance after the target has been handed over.
        PBA.E(this, targetPolycount);
        if (MBA.E(this) <= 50000)
        {
            ZBA.S(this, 1f);
        }
    }
}
