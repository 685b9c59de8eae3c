using System;
using System.Numerics;
using System.Threading.Tasks;
using DalsaTec.Gaea.Engine;

/// <summary>
/// One level of a multi-resolution occlusion buffer.
/// </summary>
internal class OcclusionBuffer
{
    /// <summary>
    /// The side length of this level.
    /// </summary>
    private int size;

    /// <summary>
    /// The parent level.
    /// </summary>
    public OcclusionBuffer Parent;

    /// <summary>
    /// The heights.
    /// </summary>
    public float[] Heights;

    /// <summary>
    /// The blurred heights.
    /// </summary>
    public float[] Blurred;

    /// <summary>
    /// The result.
    /// </summary>
    public float[] Result;

    /// <summary>
    /// The Z components of the normals.
    /// </summary>
    public float[] NormalZ;

    /// <summary>
    /// Initializes a new instance of the <see cref="OcclusionBuffer" /> class.
    /// </summary>
    /// <param name="heights">The heights.</param>
    /// <param name="normals">The normals.</param>
    /// <param name="size">The side length.</param>
    public OcclusionBuffer(float[] heights, Vector3[] normals, int size)
    {
        // The heights array is kept by reference; later writes by the caller are seen by this
        // level.
        this.size = size;
        Heights = heights;
        Blurred = new float[size * size];
        Parent = null;
        // Without normals, NormalZ stays null. This level must then not be read through NormalZAt
        // or SampleNormalZ, and ComposeIntoParent must not read its NormalZ.
        if (normals != null)
        {
            NormalZ = new float[size * size];
            // Rows run in parallel; each writes only its own slice of NormalZ, so no locking is
            // needed. normals must hold at least size*size entries.
            Parallel.For(ResourceArrays.GetInt32(1), size, delegate(int row)
            {
                int rowStart = row * size;
                for (int i = ResourceArrays.GetInt32(1); i < size; i += ResourceArrays.GetInt32(0))
                {
                    NormalZ[rowStart + i] = normals[rowStart + i].Z;
                }
            });
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="OcclusionBuffer" /> class at half the size of the given level.
    /// </summary>
    /// <param name="parent">The parent level.</param>
    public OcclusionBuffer(OcclusionBuffer parent)
    {
        // Shifting halves the side length and rounds odd sizes down, so the lowest edge row or
        // column of the parent is dropped.
        size = parent.size >> ResourceArrays.GetInt32(0);
        Heights = new float[size * size];
        Blurred = new float[size * size];
        // Result is not allocated here. It is assigned by ComposeIntoParent or SampleToParent on
        // the level below, or left null until something fills it.
        NormalZ = new float[size * size];
        Parent = parent;
    }

    /// <summary>
    /// Downsamples the parent heights into this level.
    /// </summary>
    public void ComputeAll()
    {
        // Rows are independent and read only Parent heights, so they run in parallel.
        // Parent.Heights must already be filled.
        Parallel.For(ResourceArrays.GetInt32(1), size, DownsampleRow);
    }

    /// <summary>
    /// Samples the result at a parent position.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float SampleResult(int x, int y)
    {
        int nearX = x >> ResourceArrays.GetInt32(0);
        int nearY = y >> ResourceArrays.GetInt32(0);
        // A parent position maps to the nearest coarse sample plus one neighbour. The neighbour is
        // chosen by the low bit of x, so even and odd positions lean to opposite sides.
        int neighbourX = nearX - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (x & ResourceArrays.GetInt32(0));
        int neighbourY = nearY - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (y & ResourceArrays.GetInt32(0));
        // Weighted blend of the four taps, divided by the weight total so a flat input stays
        // unchanged.
        return (ResourceArrays.GetSingle(46) * ResultAt(nearX, nearY) + ResourceArrays.GetSingle(31) * ResultAt(neighbourX, nearY) + ResourceArrays.GetSingle(31) * ResultAt(nearX, neighbourY) + ResourceArrays.GetSingle(1) * ResultAt(neighbourX, neighbourY)) / ResourceArrays.GetSingle(161);
    }

    /// <summary>
    /// Samples the heights at a parent position.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float SampleHeights(int x, int y)
    {
        int nearX = x >> ResourceArrays.GetInt32(0);
        int nearY = y >> ResourceArrays.GetInt32(0);
        int neighbourX = nearX - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (x & ResourceArrays.GetInt32(0));
        int neighbourY = nearY - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (y & ResourceArrays.GetInt32(0));
        return (ResourceArrays.GetSingle(46) * HeightAt(nearX, nearY) + ResourceArrays.GetSingle(31) * HeightAt(neighbourX, nearY) + ResourceArrays.GetSingle(31) * HeightAt(nearX, neighbourY) + ResourceArrays.GetSingle(1) * HeightAt(neighbourX, neighbourY)) / ResourceArrays.GetSingle(161);
    }

    /// <summary>
    /// Samples the blurred heights at a parent position.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float SampleBlurred(int x, int y)
    {
        int nearX = x >> ResourceArrays.GetInt32(0);
        int nearY = y >> ResourceArrays.GetInt32(0);
        int neighbourX = nearX - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (x & ResourceArrays.GetInt32(0));
        int neighbourY = nearY - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (y & ResourceArrays.GetInt32(0));
        return (ResourceArrays.GetSingle(46) * BlurredAt(nearX, nearY) + ResourceArrays.GetSingle(31) * BlurredAt(neighbourX, nearY) + ResourceArrays.GetSingle(31) * BlurredAt(nearX, neighbourY) + ResourceArrays.GetSingle(1) * BlurredAt(neighbourX, neighbourY)) / ResourceArrays.GetSingle(161);
    }

    /// <summary>
    /// Samples the normal Z components at a parent position.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float SampleNormalZ(int x, int y)
    {
        int nearX = x >> ResourceArrays.GetInt32(0);
        int nearY = y >> ResourceArrays.GetInt32(0);
        int neighbourX = nearX - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (x & ResourceArrays.GetInt32(0));
        int neighbourY = nearY - ResourceArrays.GetInt32(0) + ResourceArrays.GetInt32(3) * (y & ResourceArrays.GetInt32(0));
        return (ResourceArrays.GetSingle(46) * NormalZAt(nearX, nearY) + ResourceArrays.GetSingle(31) * NormalZAt(neighbourX, nearY) + ResourceArrays.GetSingle(31) * NormalZAt(nearX, neighbourY) + ResourceArrays.GetSingle(1) * NormalZAt(neighbourX, neighbourY)) / ResourceArrays.GetSingle(161);
    }

    /// <summary>
    /// Reads a normal Z component, clamped to the edges.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float NormalZAt(int x, int y)
    {
        // Coordinates off the grid are clamped to the border, so upsampling and downsampling taps
        // at the edges repeat the edge values.
        if (x < ResourceArrays.GetInt32(1))
        {
            x = ResourceArrays.GetInt32(1);
        }
        else if (x > size - ResourceArrays.GetInt32(0))
        {
            x = size - ResourceArrays.GetInt32(0);
        }
        if (y < ResourceArrays.GetInt32(1))
        {
            y = ResourceArrays.GetInt32(1);
        }
        else if (y > size - ResourceArrays.GetInt32(0))
        {
            y = size - ResourceArrays.GetInt32(0);
        }
        return NormalZ[size * y + x];
    }

    /// <summary>
    /// Reads a height, clamped to the edges.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float HeightAt(int x, int y)
    {
        if (x < ResourceArrays.GetInt32(1))
        {
            x = ResourceArrays.GetInt32(1);
        }
        else if (x > size - ResourceArrays.GetInt32(0))
        {
            x = size - ResourceArrays.GetInt32(0);
        }
        if (y < ResourceArrays.GetInt32(1))
        {
            y = ResourceArrays.GetInt32(1);
        }
        else if (y > size - ResourceArrays.GetInt32(0))
        {
            y = size - ResourceArrays.GetInt32(0);
        }
        return Heights[size * y + x];
    }

    /// <summary>
    /// Reads a blurred height, clamped to the edges.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float BlurredAt(int x, int y)
    {
        if (x < ResourceArrays.GetInt32(1))
        {
            x = ResourceArrays.GetInt32(1);
        }
        else if (x > size - ResourceArrays.GetInt32(0))
        {
            x = size - ResourceArrays.GetInt32(0);
        }
        if (y < ResourceArrays.GetInt32(1))
        {
            y = ResourceArrays.GetInt32(1);
        }
        else if (y > size - ResourceArrays.GetInt32(0))
        {
            y = size - ResourceArrays.GetInt32(0);
        }
        return Blurred[size * y + x];
    }

    /// <summary>
    /// Reads a result value, clamped to the edges.
    /// </summary>
    /// <param name="x">The x.</param>
    /// <param name="y">The y.</param>
    /// <returns>float.</returns>
    private float ResultAt(int x, int y)
    {
        if (x < ResourceArrays.GetInt32(1))
        {
            x = ResourceArrays.GetInt32(1);
        }
        else if (x > size - ResourceArrays.GetInt32(0))
        {
            x = size - ResourceArrays.GetInt32(0);
        }
        if (y < ResourceArrays.GetInt32(1))
        {
            y = ResourceArrays.GetInt32(1);
        }
        else if (y > size - ResourceArrays.GetInt32(0))
        {
            y = size - ResourceArrays.GetInt32(0);
        }
        return Result[size * y + x];
    }

    /// <summary>
    /// Upsamples this level into the parent and composes the occlusion there.
    /// </summary>
    public void ComposeIntoParent()
    {
        int parentSize = Parent.size;
        // Ratio of terrain width to height times this level's side. It converts height differences
        // into the slope-like term below.
        float scale = ProjectSession.Terrain.Width / (ProjectSession.Terrain.Height * size);
        // A new array is allocated on every call, replacing whatever Result the parent had.
        Parent.Result = new float[parentSize * parentSize];
        Parallel.For(ResourceArrays.GetInt32(1), parentSize, delegate(int row)
        {
            for (int i = ResourceArrays.GetInt32(1); i < parentSize; i += ResourceArrays.GetInt32(0))
            {
                float occlusion = SampleResult(i, row);
                float blurred = SampleBlurred(i, row);
                float normalZ = SampleNormalZ(i, row);
                // Occlusion is sharpened only when the parent is the finest level. Coarser parents
                // receive plain upsampled values.
                if (Parent.Parent == null)
                {
                    // Positive when the fine height stands above the upsampled blurred height,
                    // with normal Z differences adding to it.
                    float difference = (Parent.Heights[row * parentSize + i] - blurred) * (ResourceArrays.GetSingle(129) / scale) + ResourceArrays.GetSingle(163) * (Parent.NormalZ[row * parentSize + i] - normalZ);
                    float factor;
                    // Positive differences use a rational curve and the rest use exp. A large
                    // negative difference drives the factor toward zero.
                    if (difference > ResourceArrays.GetSingle(7))
                    {
                        factor = ResourceArrays.GetSingle(0) - ResourceArrays.GetSingle(1) / (difference + ResourceArrays.GetSingle(1));
                    }
                    else
                    {
                        factor = MathF.Exp(difference);
                    }
                    occlusion *= factor;
                    // Caps the composed occlusion so raised points cannot push it above the
                    // constant.
                    occlusion = Math.Min(occlusion, ResourceArrays.GetSingle(1));
                }
                Parent.Result[row * parentSize + i] = occlusion;
                // Blurred and NormalZ of the parent are overwritten with upsampled values. A
                // second call therefore starts from those values, not from the originals.
                Parent.Blurred[row * parentSize + i] = blurred;
                Parent.NormalZ[row * parentSize + i] = normalZ;
            }
        });
    }

    /// <summary>
    /// Upsamples the result of this level into the parent.
    /// </summary>
    public void SampleToParent()
    {
        int parentSize = Parent.size;
        // Unlike ComposeIntoParent, only Result is written; Blurred and NormalZ of the parent are
        // left untouched.
        Parent.Result = new float[parentSize * parentSize];
        Parallel.For(ResourceArrays.GetInt32(1), parentSize, delegate(int row)
        {
            for (int i = ResourceArrays.GetInt32(1); i < parentSize; i += ResourceArrays.GetInt32(0))
            {
                Parent.Result[row * parentSize + i] = SampleResult(i, row);
            }
        });
    }

    /// <summary>
    /// Downsamples one row of the parent heights.
    /// </summary>
    /// <param name="row">The row.</param>
    private void DownsampleRow(int row)
    {
        for (int i = ResourceArrays.GetInt32(1); i < size; i += ResourceArrays.GetInt32(0))
        {
            // Each coarse sample reads a 4x4 block of the parent around twice its coordinates.
            // Edge blocks are clamped by HeightAt.
            int parentX = i << ResourceArrays.GetInt32(0);
            int parentY = row << ResourceArrays.GetInt32(0);
            float height = ResourceArrays.GetSingle(1) * Parent.HeightAt(parentX - ResourceArrays.GetInt32(0), parentY - ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX, parentY - ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(0), parentY - ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(1) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(3), parentY - ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX - ResourceArrays.GetInt32(0), parentY);
            height += ResourceArrays.GetSingle(46) * Parent.HeightAt(parentX, parentY);
            height += ResourceArrays.GetSingle(46) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(0), parentY);
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(3), parentY);
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX - ResourceArrays.GetInt32(0), parentY + ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(46) * Parent.HeightAt(parentX, parentY + ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(46) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(0), parentY + ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(3), parentY + ResourceArrays.GetInt32(0));
            height += ResourceArrays.GetSingle(1) * Parent.HeightAt(parentX - ResourceArrays.GetInt32(0), parentY + ResourceArrays.GetInt32(3));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX, parentY + ResourceArrays.GetInt32(3));
            height += ResourceArrays.GetSingle(31) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(0), parentY + ResourceArrays.GetInt32(3));
            height += ResourceArrays.GetSingle(1) * Parent.HeightAt(parentX + ResourceArrays.GetInt32(3), parentY + ResourceArrays.GetInt32(3));
            // Divides by the sum of the sixteen weights so a flat parent produces the same height
            // here.
            height /= ResourceArrays.GetSingle(162);
            Heights[row * size + i] = height;
        }
    }
}
