/*
 * Defines a primitive terrain node that builds one height array in one of two ways, picked by the
 * Profile value. DC declares the parameters, GC shows only those the current profile reads, and YC
 * sends C and E to LT for value 0 or JT for value 1. LT fills a flat 0.5 buffer and passes it to a
 * VUE instance. JT draws blurred outer and inner shapes on ImageMagick canvases, merges their
 * pixel arrays, runs further passes and then shifts the heights down. Each path ends by handing a
 * new Heightfield of its array, with E, to RM.
 */
using A;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Crater : LayerBase
    {
        public Crater()
        {
            Name = "Crater";
            this.NodeType = Engine.Core.Node.NodeClass.Primitive;
            PerceptualSpeed = 2;
            Variant = 1;
            Version = 2;
        }

        /// <summary>
        /// Builds a fresh ParamList on every call, replacing any earlier one, then calls
        /// Ports.U(true) and base.DC() once Parameters is set. Value 0 reads cScale, cDepth,
        /// Density, X, Y and Seed, and value 1 reads Floor, Outer Scale, Inner Scale, Modulate,
        /// Depth, Lip, Displacement and Seed. The code always names a parameter by its first
        /// string, so cScale and cDepth stay distinct from Scale and Depth even though their
        /// display names match.
        /// </summary>
        public override void DC()
        {
            SolidColorBrush tealBrush = KAA.SC("#00bda4");
            SolidColorBrush purpleBrush = KAA.SC("#635a96");
            SolidColorBrush greenBrush = KAA.SC("#6e8a59");
            SolidColorBrush goldBrush = KAA.SC("#ad9559");
            this.Parameters = new ParamList
            {
              new PTitle("Crater", false)
              {
                IsOpen = true
              },
              new PChoice("Profile")
              {
                Choices = new List<string>
                {
                  "Craterfield",
                  "Crater"
                }
              },
              new PDouble("cScale", 1.0, 0.0, 6.0, false)
              {
                DisplayName = "Scale"
              },
              new PDouble("cDepth", 1.0, 0.0, 2.0, false)
              {
                DisplayName = "Depth"
              },
              new PDouble("Density", 1.0, 0.0, 4.0, false),
              new PDouble("Scale", 0.6, 0.0, 4.0, false)
              {
                Brush = tealBrush
              },
              new PDouble("Height", 0.25, 0.0, 1.0, false),
              new PDouble("Noise", 0.33, 0.0, 1.0, false)
              {
                Brush = purpleBrush
              },
              new PDouble("Floor", 0.28, 0.22, 0.5, false),
              new PDouble("Depth", 0.33, 0.1, 0.6, false),
              new PDouble("Outer Scale", 1.0, 0.2, 1.0, false)
              {
                Brush = goldBrush
              },
              new PDouble("Inner Scale", 0.5, 0.01, 1.0, false)
              {
                Brush = goldBrush
              },
              new PDouble("Modulate", 0.27, 0.0, 0.45, false)
              {
                Brush = greenBrush
              },
              new PDouble("Lip", 0.0, 0.0, 1.0, false)
              {
                Brush = greenBrush
              },
              new PTitle("Global", false)
              {
                IsOpen = true
              },
              new PDouble("X", 0.0, -100.0, 100.0, false),
              new PDouble("Y", 0.0, -100.0, 100.0, false),
              new PDouble("Displacement", 0.1, 0.0, 1.0, false)
              {
                Brush = purpleBrush
              },
              EZA.O("Seed")
            };
            this.Ports.U(true);
            base.DC();
        }

        /// <summary>
        /// Only IsVisible changes; Seed and the two titles are never touched, so they stay in
        /// whatever state they had under both profiles. A Profile value other than 0 or 1 leaves
        /// every flag as it was.
        /// </summary>
        public override void GC()
        {
            switch (Parameters.S("Profile").Value)
            {
                case 0:
                    Parameters.U("cScale").IsVisible = true;
                    Parameters.U("cDepth").IsVisible = true;
                    Parameters.U("Density").IsVisible = true;
                    Parameters.U("X").IsVisible = true;
                    Parameters.U("Y").IsVisible = true;
                    Parameters.U("Scale").IsVisible = false;
                    Parameters.U("Height").IsVisible = false;
                    Parameters.U("Noise").IsVisible = false;
                    Parameters.U("Floor").IsVisible = false;
                    Parameters.U("Outer Scale").IsVisible = false;
                    Parameters.U("Inner Scale").IsVisible = false;
                    Parameters.U("Depth").IsVisible = false;
                    Parameters.U("Modulate").IsVisible = false;
                    Parameters.U("Lip").IsVisible = false;
                    Parameters.U("Displacement").IsVisible = false;
                    break;
                // The crater profile shows "Displacement", since JT reads it.
                case 1:
                    Parameters.U("cScale").IsVisible = false;
                    Parameters.U("cDepth").IsVisible = false;
                    Parameters.U("Density").IsVisible = false;
                    Parameters.U("X").IsVisible = false;
                    Parameters.U("Y").IsVisible = false;
                    Parameters.U("Scale").IsVisible = false;
                    Parameters.U("Height").IsVisible = false;
                    Parameters.U("Noise").IsVisible = false;
                    Parameters.U("Floor").IsVisible = true;
                    Parameters.U("Outer Scale").IsVisible = true;
                    Parameters.U("Inner Scale").IsVisible = true;
                    Parameters.U("Depth").IsVisible = true;
                    Parameters.U("Modulate").IsVisible = true;
                    Parameters.U("Lip").IsVisible = true;
                    Parameters.U("Displacement").IsVisible = true;
                    break;
            }
        }

        /// <summary>
        /// S is not read. E is passed on unchanged and never reassigned here, and true comes back
        /// even when the Profile value matches neither case and nothing is produced.
        /// </summary>
        public override bool YC(FZA C, ref Engine.Core.Cache.Heightfield[] S, ref Engine.Core.Cache.Heightfield E)
        {
            switch (Parameters.S("Profile").Value)
            {
                case 0:
                    LT(C, E);
                    break;
                case 1:
                    JT(C, E);
                    break;
            }
            return true;
        }

        /// <summary>
        /// The same heights array passed to craterField.D is the one wrapped into the Heightfield,
        /// so every value D does not reach keeps its starting 0.5. The array has C.M entries and x
        /// gives the row width.
        /// </summary>
        private void LT(FZA C, Engine.Core.Cache.Heightfield S)
        {
            int x = C.Size.X;
            float[] heights = new float[C.M];
            for (int i = 0; i < C.M; i++)
            {
                heights[i] = 0.5f;
            }
            // The cast truncates, so Density 1.0 gives 10000, 0.5 gives 5000 and 0 gives 0.
            VUE craterField = new VUE((int)(GM("Density") * 10000f), GM("cDepth"), YM("Seed"));
            // Math.Max keeps the divisor at least 0.01, so cScale 2 gives 0.5, cScale 1 gives 1
            // and cScale 0 gives 100 instead of dividing by zero.
            craterField.D(heights, x, new Vector2(GM("X"), GM("Y")), 1f / Math.Max(GM("cScale"), 0.01f), 1f);
            RM(C, "Output", null, new Engine.Core.Cache.Heightfield(heights), S);
        }

        private void JT(FZA C, Engine.Core.Cache.Heightfield S)
        {
            float[] floorBuffer = new float[C.Size.X * C.Size.Y];
            float cratergenfloorWidth = GM("Floor");
            // Each index writes only its own slot, so the parallel fill shares no writes between
            // threads.
            Parallel.For(0, floorBuffer.Length, IVE.E(-1), delegate (int i)
            {
                floorBuffer[i] = cratergenfloorWidth;
            });
            ImageMagick.MagickColor backgroundColor = ImageMagick.MagickColors.Black;
            int width = C.Size.X;
            Engine.Core.Types.Vector2D size = C.Size;
            // Declared outside the using blocks so the pixel arrays outlive the canvases they are
            // read from.
            float[] outerHeights;
            float[] innerHeights;
            using (ImageMagick.MagickImage outerCanvas = new ImageMagick.MagickImage(backgroundColor, width, size.Y))
            {
                ImageMagick.MagickImage outerShape = CSA.N();
                for (int i = 0; i < 3; i++)
                {
                    outerShape.Blur(50.0, 10.0);
                }
                int outerSize = (int)((double)C.Size.X * GM("Outer Scale"));
                outerShape.AdaptiveResize(outerSize, outerSize);
                // Centres the shape using its real size after the resize, so it stays centred even
                // if the resize did not give exactly outerSize. For example, a 1024 canvas and a
                // 512 shape place it at 512 − 256 = 256 on each axis.
                outerCanvas.Composite(outerShape, (int)(0.5 * (double)C.Size.X) - outerShape.Width / 2, (int)(0.5 * (double)C.Size.Y) - outerShape.Height / 2);
                outerShape.Dispose();
                JAA.NC(10.0);
                outerCanvas.ColorType = ImageMagick.ColorType.Grayscale;
                outerCanvas.Alpha(ImageMagick.AlphaOption.Off);
                float[] outerPixels = TVE.MS(outerCanvas);
                // floorBuffer has C.Size.X × C.Size.Y entries, the same as the canvas, so it lines
                // up index for index with outerPixels.
                TVE.VS(outerCanvas, PNE.C(floorBuffer, outerPixels, 0.21f));
                outerCanvas.ColorType = ImageMagick.ColorType.Grayscale;
                outerCanvas.Alpha(ImageMagick.AlphaOption.Off);
                JAA.NC(20.0);
                double resolutionFactor = 512.0 / (double)C.Size.X;
                // The width cancels out: Modulate × (width / 100) × (512 / width) is Modulate ×
                // 5.12, so Modulate 0.27 gives about 1.38 at any canvas size.
                outerCanvas.Evaluate(ImageMagick.Channels.All, ImageMagick.EvaluateOperator.Sine, GM("Modulate") * ((double)outerCanvas.Width / 100.0) * resolutionFactor);
                JAA.NC(30.0);
                ImageMagick.MagickColor backgroundColor2 = ImageMagick.MagickColors.Black;
                int innerWidth = C.Size.X;
                size = C.Size;
                // Built like the outer canvas with Inner Scale, but it gets no floor blend and no
                // sine pass. It gets AutoLevel and XXE.M instead.
                using (ImageMagick.MagickImage innerCanvas = new ImageMagick.MagickImage(backgroundColor2, innerWidth, size.Y))
                {
                    ImageMagick.MagickImage innerShape = CSA.N();
                    for (int i = 0; i < 3; i++)
                    {
                        innerShape.Blur(50.0, 10.0);
                    }
                    int innerSize = (int)((double)C.Size.X * GM("Inner Scale"));
                    innerShape.AdaptiveResize(innerSize, innerSize);
                    innerCanvas.Composite(innerShape, (int)(0.5 * (double)C.Size.X) - innerShape.Width / 2, (int)(0.5 * (double)C.Size.Y) - innerShape.Height / 2);
                    innerShape.Dispose();
                    innerCanvas.AutoLevel();
                    XXE.M(innerCanvas);
                    outerCanvas.ColorType = ImageMagick.ColorType.Grayscale;
                    outerCanvas.Alpha(ImageMagick.AlphaOption.Off);
                    innerCanvas.ColorType = ImageMagick.ColorType.Grayscale;
                    innerCanvas.Alpha(ImageMagick.AlphaOption.Off);
                    // Both canvases are read here, inside both using blocks, because each canvas
                    // is disposed when its block ends.
                    outerHeights = TVE.MS(outerCanvas);
                    innerHeights = TVE.MS(innerCanvas);
                }
            }
            JAA.NC(50.0);
            float[] heights = PNE.C(outerHeights, innerHeights, GM("Depth"));
            // heights goes by ref, so the call may replace the array and later steps use what it
            // then holds. The last argument is 1 − Lip floored at 0.01, so Lip 0 gives 1, Lip 0.4
            // gives 0.6 and Lip 1 gives 0.01.
            XXE.N(ref heights, C.Size.X, 5, 1f, (float)Math.Max(0.01, (double)(1f - GM("Lip"))));
            JAA.NC(60.0);
            XXE.I(ref heights, GM("Displacement"), 0.4f, 14, YM("Seed"));
            JAA.NC(80.0);
            // Adding 1f caps the minimum at 1 and keeps Min from throwing on an empty array.
            // Heights {0.3, 0.8} become {0, 0.5}, while {1.2, 1.5} lose 1 and become {0.2, 0.5}.
            float minimum = heights.Concat(new float[] { 1f }).Min();
            // minimum is fixed before the loop, and each index touches only its own slot.
            Parallel.For(0, heights.Length, IVE.E(-1), delegate (int i)
            {
                heights[i] = heights[i] - minimum;
            });
            JAA.NC(100.0);
            RM(C, "Output", null, new Engine.Core.Cache.Heightfield(heights), S);
        }
    }
}
