/*
 * Defines three erosion layers, each committing its output against the first input heightfield.
 * Fusion copies that input and hands it to TiledProcess. Its UnderlyingProcess override rebuilds a
 * square grid from a flat array, runs a seeded number of erosion passes and returns the heights
 * through the ref argument. Channel runs one E2.ErosionII call on a 2D grid, and CoastErosion
 * erodes a copy in place beside a zeroed ocean buffer. On failure each method reports its local
 * state and rethrows.
 */
using Gaea.Engine.Core;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Erosion;
using System;
using System.Diagnostics;
using System.Drawing;
using Gaea.Engine.Core.Utility;

namespace Gaea.Layers.Erosion
{
    [Serializable]
    public class Fusion : LayerBase
    {
        public Fusion()
        {
            Name = "Fusion";
            NodeType = Gaea.Engine.Core.Node.NodeClass.Erosion;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            try
            {
                Parameters = new ParamList()
                {
                    new PInt("IterationRange", 0, 8, 2),
                    new PInt("AngleDiff", 0, 8, 2),
                    new PInt("Smooth", 0, 2000, 10),
                    Helper.GetSeed("Seed", 1234),
                };
                base.InitializeLayer();
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            float[] I = null;

            try
            {
                // The data is cloned so that erosion never writes into the caller's heightfield
                // before Commit.
                I = h[0].Data.Clone() as float[];

                #region Erode
                I = TiledProcess(context, ref I, 1, false, 1.0, false, 32);
                // Cancellation is checked after the tiled work, so a cancelled build returns false
                // and skips Commit and the progress notification.
                if (Session.CancellationPending) return false;
                #endregion

                Commit(context, "Fusion", h[0], new Heightfield(I), mask, false);

                OnNotifyProgress(this, new LayerProgressArgs(1));

                return true;
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, h, mask, I);
                throw;
            }
        }

        protected override void UnderlyingProcess(BuildContext context, ref float[] hx)
        {
            E4 e4 = null;

            int iterationRange = 0, angleDiff = 0, smooth = 0;
            Random rand = null;
            int X = 0, nSeed = 0;

            try
            {
                // The array is treated as a square grid; for example, 1,048,576 values give a side
                // of 1024. A non-square length is truncated by the integer cast.
                var size = (int)Math.Sqrt(hx.Length);
                // The terrain's single Scale value, defaulting to 1.0, is passed for all three
                // scale arguments of E4.
                e4 = new E4(size, size, (float)Session.Terrain.Definition.GetDouble("Scale", 1.0).Value, (float)Session.Terrain.Definition.GetDouble("Scale", 1.0).Value, (float)Session.Terrain.Definition.GetDouble("Scale", 1.0).Value);
                e4.SetH(hx);

                #region Erode
                iterationRange = Int("IterationRange");
                angleDiff = Int("AngleDiff");
                smooth = Int("Smooth");
                // A fixed seed makes Random produce the same sequence, so repeated builds draw the
                // same per-pass values.
                rand = new Random(Int("Seed"));

                // IterationRange is the pass count. A value of 0 skips erosion, and GetH then
                // returns the heights that were just set.
                for (X = 0; X < iterationRange; X += 1)
                {
                    // Random.Next excludes the upper bound. With AngleDiff 2 and Smooth 10, draws
                    // fall in -8 to 11, and negative draws are clamped to 0 below. With Smooth 0
                    // both bounds are equal and Next returns AngleDiff.
                    nSeed = rand.Next(angleDiff - smooth, angleDiff + smooth);
                    if (nSeed < 0)
                    {
                        nSeed = 0;
                    }
                    // The draw is kept within 0 to 100 before it is passed to DoErode.
                    if (nSeed > 100)
                    {
                        nSeed = 100;
                    }

                    e4.DoErode(nSeed);
                }
                #endregion

                // Assigning to the ref parameter is how the eroded heights reach the caller.
                hx = e4.GetH();
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, hx, e4, iterationRange, angleDiff, smooth, rand, X, nSeed);
                throw;
            }
        }
    }

    [Serializable]
    public class Channel : LayerBase
    {
        public Channel()
        {
            Name = "Channel";
            NodeType = Gaea.Engine.Core.Node.NodeClass.Erosion;
            IsCancellable = true;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            try
            {
                Parameters = new ParamList()
                {
                    new PInt("Iterations", 0, 8, 2),
                    new PDouble("MinSlope", 0, 1, 0, false),
                    new PDouble("InhibitDeposition", 0, 1, 0, false),
                    new PInt("ThermalIterations", 0, 100, 0),
                    new PDouble("ThermalAmount", 0, 0.01, 0.0, false),
                    Helper.GetSeed("Seed", 1234),
                };
                base.InitializeLayer();
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            float[,] heights = null;

            // The context size is captured here so both X and Y come from the same Size value. It
            // is also listed in the catch report.
            Engine.Core.Types.Vector2D vector2D = default(Engine.Core.Types.Vector2D);

            Gaea.Engine.Engine.Erosion.HeightStack hideout = null; float[,] outPrime = null;

            try
            {
                heights = E3.Make2DArray(E3.RawToFloat(heightfields[0].Data));
                // The erosion runs as one ErosionII call, with Iterations, MinSlope,
                // InhibitDeposition, ThermalIterations, ThermalAmount and Seed taken from this
                // layer's parameters and every other argument fixed.
                var eroder = new Engine.Engine.Erosion.E2();

                // Erode
                hideout = eroder.ErosionII(heights, (vector2D = context.Size).X, vector2D.Y,
                    Int("Iterations"), 0, Float("MinSlope"), Float("InhibitDeposition"), 0f, 1f, Int("ThermalIterations"), Float("ThermalAmount"), 0f, 0f, 0f, 0f, 0f, 0f, 0f, Int("Seed"), 0, 0, 0);
                outPrime = hideout.OutPrime;
                // When the stack has no OutPrime grid, the layer returns false and commits
                // nothing.
                if (null == outPrime) return false;
                // Unlike the other layers here, Commit receives null for the mask instead of the
                // mask argument.
                Commit(context, "Fusion", heightfields[0], new Heightfield(E3.FloatToRaw(outPrime)), null, false);

                return true;
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, heightfields, mask, heights, outPrime, vector2D, hideout);
                throw;
            }
        }
    }

    [Serializable]
    public class CoastErosion : LayerBase
    {
        public CoastErosion()
        {
            Name = "Coast Erosion";
            NodeType = Gaea.Engine.Core.Node.NodeClass.Erosion;
            IsCancellable = true;
        }

        public override void InitializeLayer()
        {
            try
            {
                Parameters = new ParamList()
                {
                    new PDouble("Steepness",0,1,0.102,false) { Brush = Engine.Engine.Color.ColorHelper.CreateBrush("80FF00")},
                    new PDouble("Length",0,1,0.5,false) { Brush = Engine.Engine.Color.ColorHelper.CreateBrush("861800")},
                    new PDouble("Rounding",0,2,0.791,false) { Brush = Engine.Engine.Color.ColorHelper.CreateBrush("1C1C1C")},
                    new PDouble("Dunes",0,1,0.261,false) { Brush = Engine.Engine.Color.ColorHelper.CreateBrush("009F00")},
                };
                base.InitializeLayer();
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask)
        {
            float[] ocean = null;

            Engine.Engine.Erosion.Coast coast = null; float[] data = null; Engine.Core.Types.Vector2D vector2D = default(Engine.Core.Types.Vector2D);

            try
            {
                // The ocean buffer holds one zero-initialised float per cell of the context size,
                // and Coast_erosion receives it alongside the heights.
                ocean = new float[(vector2D = context.Size).X * vector2D.Y];
                coast = new Engine.Engine.Erosion.Coast();
                // Coast_erosion returns nothing, and this clone is what gets committed, so the
                // erosion writes its result into this copy in place.
                data = h[0].Data.Clone() as float[];
                // Cancellation is checked before and after the coast erosion call, so a cancelled
                // build returns false without committing.
                if (Session.CancellationPending) return false;
                coast.Coast_erosion(data, Float("Steepness"), Float("Length"), Float("Rounding"), Float("Dunes"), 1f, ocean);
                if (Session.CancellationPending) return false;
                Commit(context, "Fusion", h[0], new Heightfield(data), mask, false);
                return true;
            }
            catch (Exception ex)
            {
                Helper.ShowException(ex, this, context, h, mask, ocean, coast, data, vector2D);
                throw;
            }
        }
    }
}
