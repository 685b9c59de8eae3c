/*
 * Runs an erosion pass over a copy of the terrain, using a rain map built around the brush
 * position. The constructor sets display defaults, InitParams supplies the Seed, Factor and
 * Falloff parameters, and BakeArray reads them to size the rain spot and configure the erosion
 * wrapper. BakeArray converts the eroded heights to grayscale, blends them with the prepared
 * terrain by max or min, and returns them as a single-element list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.ExceptionServices;

using Gaea.Services.Logging;
using Gaea.Engine;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Parameters;

using Gaea.Engine.Engine.Color;
using Gaea.Engine.Engine.Graphics;
using Gaea.Engine.Engine.Persistence;
using Gaea.Engine.Engine.Nodes;
using Gaea.Engine.Core.System;
using Gaea.Engine.Core.Signalling;
using Gaea.Engine.Engine.Tools.Layers;
using Gaea.Layers;
using Gaea.Layers.Primitives;

using ImageMagick;
using DalsaTec;
using Gaea.Engine.Engine.Terrain;
using Gaea.Engine.Core.Painter;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
    public class Basic : Stroke
    {
        public Basic()
        {
            Name = "Basic";
            BrushFactor = 0.33f;
            BrushString = "Basic Brush";
            BrushColor = Colors.Yellow;
            Icon = "Basic.png";
        }

        //nothing special so far, only base parameters
        internal override void InitParams()
        {
            try
            {
                // Seed ranges from 0 to 4096 and sets the rain spot size; Factor and Falloff range
                // from 0 to 1 and feed the erosion settings. BakeArray reads these values by the
                // same names.
                Parameters = new ParamList
                {
                    new PInt("Seed", 0, 4096, 0) {Brush = ColorHelper.CreateBrush("Hardness") },
                    new PDouble("Factor", 0, 1, 0, true) {Brush = ColorHelper.CreateBrush("Filter")},
                    new PDouble("Falloff", 0, 1, 0, true) {Brush = ColorHelper.CreateBrush("Color")}
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown, so a failed parameter setup still reaches
                // the caller.
                LogService.Log(ex, this);
                throw;
            }
        }

        /// <summary>
        /// Calculate the Heights
        /// </summary>
        /// <param name="terrain">terrain</param>
        [HandleProcessCorruptedStateExceptions]
        internal override List<float[]> BakeArray(float[] terrain)
        {
            // Starts as an empty buffer; if erosion throws, the prepared terrain is returned
            // instead, so a failed stroke leaves the terrain as it was.
            var patternGradient = Buffers.Create(0);
            // Cloning keeps the caller's terrain array unchanged, since the prepared grid is later
            // passed by ref to the erosion call.
            var grid = HeightTools.Prepare(terrain.Clone() as float[], true);

            try
            {
                var erosionEvent = new CppEvent { };
                erosionEvent.E += CppLogger.Progress;
                CppLogger.Log("testtpp.png");
                var wrapper = new ErosionWrapper();
                wrapper.SetEvent(erosionEvent);
                float[] tmpRain;

                using (var rainTmp = new MagickImage(MagickColors.Black, 1024, 1024) { ColorType = ColorType.Grayscale })
                {
                    rainTmp.Alpha(AlphaOption.Off);
                    using (var radial = _Prefabs.GetRadialGradient(true))
                    {
                        // The scale is Seed / 8192 as a percentage: Seed 4096 gives 50 percent and
                        // Seed 1024 gives 12.5 percent of the prefab gradient's size.
                        radial.Resize(new Percentage(Int("Seed") / 8192.0 * 100));
                        // Subtracting half the gradient's width and height centres the spot on the
                        // Rain point.
                        rainTmp.Composite(radial, (Rain.X - radial.Width / 2), (Rain.Y - radial.Height / 2));
                    }
                    // Factor is passed unchanged and Falloff is halved, so Falloff 1 becomes 0.5.
                    wrapper.SetVars(1024, 1024, 0.0, 0.0, (double)Float("Factor"), 2500.0, (double)(Float("Falloff") * 0.5f), 25.0, 0.0, 1.0, true, 1.0, 1.0, 1.0, 1.0, 1.0, true, true, 2, true, 20, false, 0.9, 8.0, 1.0, 0.0, false, 1.0, 1.0, 1.0, false, 0.0, 0.0);
                    // Stretches the composited levels to the full range before the image is
                    // converted to the rain array.
                    rainTmp.AutoLevel();
                    rainTmp.ColorType = ColorType.Grayscale;
                    rainTmp.Alpha(AlphaOption.Copy);
                    tmpRain = HeightTools.FromImage(rainTmp);

                }
                    wrapper.ErodeTerrain(ref grid, ref tmpRain, false);
                patternGradient = (float[])wrapper.results.Clone();

                //cast pattern to grayscale
                patternGradient = HeightTools.Grayscale(patternGradient);

                // Infinite 0 keeps the higher of terrain and result at each cell, and 1 keeps the
                // lower. Any other value returns the eroded pattern unblended.
                switch (Infinite)
                {
                    case 0:
                        Parallel.For(0, patternGradient.Length, a => patternGradient[(int)a] = Math.Max(grid[(int)a], patternGradient[(int)a]));
                        break;
                    case 1:
                        Parallel.For(0, patternGradient.Length, a => patternGradient[(int)a] = Math.Min(grid[(int)a], patternGradient[(int)a]));
                        break;
                }
            }
            catch (Exception ex)
            {
                LogService.Log("prevent_crashes", ex, null,false,false);
                patternGradient = HeightTools.Prepare(terrain.Clone() as float[], true);
            }

            CppLogger.Log("done");

            // Progress is reset to zero on the tool and through the logger once baking ends,
            // whether or not erosion succeeded.
            OnNotifyProgress(0);

            CppLogger.Progress(0);
            
            return new List<float[]> { patternGradient };
        }
    }
}
