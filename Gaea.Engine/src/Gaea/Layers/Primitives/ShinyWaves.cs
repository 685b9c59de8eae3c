/*
 * Produces a layered, frame-dependent pattern and outputs its specular lighting rather than the
 * heights themselves. YC samples a shared A.CUE instance Octaves times at per-pixel (x, y, frame)
 * positions. Each octave has double the frequency and half the amplitude and drift offset of the
 * one before. When Wind patch effect is above zero, a second A.CUE fills a per-pixel multiplier
 * that scales every octave. ApplyLighting turns the summed heights into highlights using Sobel
 * normals and a half vector, working in parallel rows that each write only their own slice.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Gaea.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives;

[Serializable]
public class ShinyWaves : LayerBase
{
    public ShinyWaves()
    {
        Name = "ShinyWaves";
        NodeType = NodeClass.Primitive;
        IsHeavy = false;
        IsCancellable = false;
        Variant = 1;
        Keywords = "sw";
    }


    public override void DC()
    {
        Parameters =
        [
            new PTitle("Global"),
            new PInt("Frame", 0, 0, 49),
            new PInt("Octaves", 4, 1, 5),
            A.EZA.O("Seed"),


            new PTitle("Ripples"),
            new PDouble("Ripples animation speed",1d,0,2){DisplayName="Animation Speed"},
            new PDouble("Size", 0.1, 0, 1),
            new PDouble("Amplitude", 0.5, 0, 1),
            new PDouble("Direction", 0, 0, 360),
            new PDouble("Speed", 0.1f, 0, 1),

            new PTitle("Wind Patch"),
            new PDouble("Wind patch effect",0,0,1){DisplayName="Intensity"},
            new PDouble("Wind patch animation speed",1,0,2){DisplayName="Animation Speed"},
            new PDouble("Wind patch size",30,10,50){DisplayName="Size"},
            new PDouble("Wind patch contrast", 2, 0, 6){DisplayName="Contrast"},

            new PTitle("Lighting"),
            new PDouble("Brightness", 1, 0, 5),
            new PDouble("Sun azimuth", 315, 0, 360),
            new PDouble("Sun elevation", 30, 0, 90),

        ];

        Ports.U();

        base.DC();
    }

    [HandleProcessCorruptedStateExceptions]
    public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield? output)
    {
        var size = context.Size.X;
        var data = new float[size * size];
        var noise = new float[size * size];
        // max is the base period in pixels: Size 0.1 at size 1024 gives 10.24, so freq starts near
        // 0.0977.
        var max = 0.1f * GM("Size") * size;

        var name = new A.CUE(1337);
        name.D(A.CUE.NKE.E);
        name.U(1, 1, 0.02f * GM("Ripples animation speed") * max);

        // amp grows with max / size and with the ratio of the terrain definition's Scale to its
        // Height.
        var amp = 0.5f * GM("Amplitude") * max / size * A.JAA.Terrain.Definition.Scale / A.JAA.Terrain.Definition.Height;
        var freq = 1f / max;

        int iVecSize = Vector<float>.Count;
        int frame = YM("Frame");

        // Float division keeps the drift offsets proportional at every size.
        var lod = size / 512f;// the new shader was originally designed at 512, this is needed to make the textures identical at different sizes
        // Direction 90 gives xshift = Speed and yshift ≈ 0; Direction 0 gives xshift 0 and yshift
        // = -Speed.
        var xshift = (float)System.Math.Sin(GM("Direction") / 180d * System.Math.PI) * GM("Speed");
        var yshift = -(float)System.Math.Cos(GM("Direction") / 180d * System.Math.PI) * GM("Speed");
        // Drift grows linearly with frame. At frame 10, Speed 0.1 and Direction 90 at size 1024
        // (lod 2, max 10.24), xoffset = -10 * 0.1 * 2 * 10.24 * 0.2 = -4.096.
        var xoffset = -frame * (xshift * lod * max * 0.2f);
        var yoffset = -frame * (yshift * lod * max * 0.2f);


        int oct = YM("Octaves");
        // Dividing by the geometric sum 1 + 0.5 + ... + 0.5^(oct-1) makes the halving octave
        // amplitudes add up to the amp computed above. For 4 octaves the divisor is (0.0625 - 1) /
        // (0.5 - 1) = 1.875.
        amp /= ((float)System.Math.Pow(0.5, oct) - 1f) / (0.5f - 1f);
        var perlin = new A.CUE(1337);
        var mod = new float[size * size];
        int seed = YM("Seed");


        //generate weather patch
        var WP = GM("Wind patch effect");
        if (WP > 0)
        {
            perlin.J(A.CUE.BKE.C);
            perlin.D(A.CUE.NKE.M);
            perlin.ZC(A.CUE.JKE.S);
            perlin.MC(1);
            perlin.PC(0.25f);
            perlin.I(freq / GM("Wind patch size"));
            perlin.M(seed);

            var speedWP = 0.01f * GM("Wind patch animation speed");
            perlin.U(1, 1, speedWP * max * GM("Wind patch size"));

            // Contrast 2 gives an exponent of 5; larger values push tanh nearer ±1 and sharpen the
            // patch edges.
            var exp = (float)(1 + 2 * GM("Wind patch contrast"));

            Parallel.For(0, size, i =>
             {
                 var samp = new float[size];

                 perlin.GC(samp, 0, i, frame, size, 1, 1, 1f);

                 // Stepping by iVecSize assumes size is a multiple of Vector<float>.Count, so each
                 // vector fits inside the row.
                 for (int j = 0; j < size; j += iVecSize)
                 {
                     var vec = new Vector<float>(samp, j);
                     vec.CopyTo(mod, i * size + j);
                 }

                 for (int jj = 0; jj < size; jj++)
                 {
                     var n = mod[i * size + jj];
                     n = (float)(System.Math.Tanh(n * exp)); //simple adjustment to adjust the spread
                     // tanh yields -1..1, which is remapped to 0..1 and then to 1 - WP .. 1. WP
                     // 0.3 keeps the multiplier within 0.7 to 1, so patches only lower the
                     // pattern.
                     n = 1 - WP + WP * (n * 0.5f + 0.5f);
                     mod[i * size + jj] = n; //apply WP multiplier, make patches lower in intensity wherever needs be
                 }
             });

        }

        //generate base surface
        var testvec = new A.CUE.RUE[size];
        // Row j's positions are built once and reused by every octave; x and y are the pixel
        // indices, and z is the frame for every pixel.
        Parallel.For(0, size, j =>
        {
            var samp = new Vector3[size];

            for (int i = 0; i < size; i++)
            {
                int x = i;
                int y = j;
                samp[i] = new Vector3(x, y, frame);
            }

            testvec[j] = new A.CUE.RUE(samp, size, 1, 1, 0);
        });

        for (int n = 0; n < oct; n++)
        {
            // Frequency and seed go onto the shared instance before the parallel pass, since every
            // row reads them; octave n uses seed + n.
            name.I(freq);
            name.M(n + seed);

            Parallel.For(0, size, j =>
            {
                var samp = new float[size];

                name.HC(samp, testvec[j], xoffset, yoffset, 0f);

                for (var i = 0; i < size; i += iVecSize)
                {
                    var vec = new Vector<float>(samp, i);
                    vec.CopyTo(data, j * size + i);
                }
            });

            var half = new Vector<float>(0.5f);
            // Each sample v becomes ((v * mod + 1)^2 * 0.5 - 0.5) * amp added to the running
            // total. So v = 0 adds 0, v = 1 adds 1.5 * amp, and v = -1 adds -0.5 * amp. mod is
            // applied only when WP > 0, since otherwise it holds all zeros and would erase every
            // sample.
            Parallel.For(0, size, j =>
            {
                for (var i = 0; i < size; i += iVecSize)
                {
                    var vec = new Vector<float>(data, j * size + i);
                    var acc = new Vector<float>(noise, j * size + i);
                    if (WP > 0)
                    {
                        var mod1 = new Vector<float>(mod, j * size + i);
                        vec *= mod1;
                    }

                    vec += Vector<float>.One;
                    vec *= vec;
                    vec *= 0.5f;
                    vec -= half;
                    vec *= amp;
                    vec += acc;
                    vec.CopyTo(noise, j * size + i);
                }
            });

            // Halving amp and the offsets while doubling freq keeps the octave weights matching
            // the divisor used for amp above.
            amp *= 0.5f;
            freq = freq + freq;
            xoffset *= 0.5f;
            yoffset *= 0.5f;
        }

        var hf = ApplyLighting(noise, size);


        RM(context, "Output", null, new Heightfield(hf), output);

        return true;
    }

    private float[] ApplyLighting(float[] heights, int size)
    {
        var parallelApply = new LightingJob
        {
            Size = size,
            Heights = heights,
            Brightness = GM("Brightness") * 5.6f
        };
        var direction = GM("Sun azimuth");
        var angle = GM("Sun elevation");
        const double degToRad = 0.0174532925199433;
        // Azimuth sets the horizontal direction and tan(elevation) the vertical part before
        // normalising. Azimuth 315 gives x = y ≈ -0.707, and elevation 30 adds z ≈ 0.577.
        var lightDirV = Vector3.Normalize(new Vector3((float)System.Math.Sin(degToRad * direction), -(float)System.Math.Cos(degToRad * direction), (float)System.Math.Tan(degToRad * angle)));
        var V = new Vector3(0f, 0f, 1f);

        parallelApply.Result = new float[parallelApply.Heights.Length];

        // X gradients are flipped and both gradients are scaled by the terrain Height, while Z is
        // scaled by Scale / Size.
        parallelApply.NormalScale = new Vector3(-A.JAA.Terrain.Definition.Height, A.JAA.Terrain.Definition.Height, A.JAA.Terrain.Definition.Scale / parallelApply.Size);

        // With the viewer straight above at (0, 0, 1), the half vector lies midway between light
        // and view, as in Blinn-Phong shading.
        parallelApply.HalfVector = Vector3.Normalize(lightDirV + V);

        Parallel.For(0, parallelApply.Size, parallelApply.ShadeRow);

        return parallelApply.Result;
    }

    /// <summary>
    /// Holds everything ShadeRow reads; all fields are set before Parallel.For calls ShadeRow once
    /// per row.
    /// </summary>
    private class LightingJob
    {
        public int Size;
        public float[] Heights;
        public Vector3 NormalScale;
        public Vector3 HalfVector;
        public float[] Result;
        public float Brightness;

        internal unsafe void ShadeRow(int row)
        {
            _ = Size;
            // fixed pins Heights so the pointer stays valid while the row's neighbours are read.
            fixed (float* heights = Heights)
            {
                for (var x = 0; x < Size; x++)
                {
                    var left = x - 1;
                    var right = x + 1;

                    // Border pixels reuse the edge column or row in place of the missing
                    // neighbour.
                    if (left < 0)
                    {
                        left = 0;
                    }
                    else if (right > Size - 1)
                    {
                        right = Size - 1;
                    }

                    var up = row - 1;
                    var down = row + 1;

                    if (up < 0)
                    {
                        up = 0;
                    }
                    else if (down > Size - 1)
                    {
                        down = Size - 1;
                    }

                    var topLeft = heights[up * Size + left];
                    var top = heights[up * Size + x];
                    var topRight = heights[up * Size + right];
                    var midLeft = heights[row * Size + left];
                    var midRight = heights[row * Size + right];
                    var bottomLeft = heights[down * Size + left];
                    var bottom = heights[down * Size + x];
                    var bottomRight = heights[down * Size + right];

                    // Sobel gradients: X is the right column minus the left, Y is the top row
                    // minus the bottom, with each centre neighbour counted twice; Z starts at 8
                    // before scaling.
                    var v = new Vector3
                    {
                        X = topRight + midRight + midRight + bottomRight - topLeft - midLeft - midLeft - bottomLeft,
                        Y = topLeft + top + top + topRight - bottomLeft - bottom - bottom - bottomRight,
                        Z = 8f
                    };
                    v *= NormalScale;
                    v = Vector3.Normalize(v);
                    var specular = System.Math.Max(Vector3.Dot(v, HalfVector), 0f);
                    // Squaring six times raises the clamped dot product to the 64th power, which
                    // narrows the highlight: 0.99 becomes about 0.53.
                    specular *= specular;
                    specular *= specular;
                    specular *= specular;
                    specular *= specular;
                    specular *= specular;
                    specular *= specular;
                    Result[row * Size + x] = specular * Brightness;
                }
            }
        }
    }
}
