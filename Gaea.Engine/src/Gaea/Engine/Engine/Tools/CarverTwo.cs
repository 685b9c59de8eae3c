/*
 * Sets up a brush stroke that runs Jagged1K erosion on the incoming heightfield, steered by four
 * integer parameters, and returns two flattened output layers. InitParameters registers Count,
 * Gravity, Life Time and Falls. PerformStroke looks each one up by that exact name with Int and
 * feeds it into Erode beside fixed constants, the rain position and a trailing false flag. Errors
 * in either step are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Engine.Eroders;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
    public class CarverTwo : Stroke
    {
        public CarverTwo()
        {
            Name        = "Carver II";
            BrushFactor = 25F;
            BrushString = "Ridge";
            BrushColor  = System.Windows.Media.Colors.OrangeRed;
            Icon        = "FA_creative-commons";
        }

        internal override void InitParameters()
        {
            try
            {
                Parameters = new ParamList
                {
                    new PInt("Count", 40, 1, 64) { Brush = ColorHelper.CreateBrush("Process") },
                    new PInt("Gravity", 32, 1, 44) { Brush = ColorHelper.CreateBrush("Fidelity") },
                    new PInt("Life Time", 49, 23, 169) { Brush = ColorHelper.CreateBrush("Realism") },
                    new PInt("Falls", 13, 1, 50) { Brush = ColorHelper.CreateBrush("Detail") }
                };
            }
            catch (Exception ex)
            {
                GlobalSettings.LogError(ex, this);
                throw;
            }
        }

        internal override List<float[]> PerformStroke(float[] inData)
        {
            HeightStack hStack = default;

            float[] hOut = default, slopeOut = default;

            try
            {
                // Infinite is copied from the stroke onto the new eroder before Erode runs, so the
                // setting applies to this run; Count is passed last, after Rain.X and Rain.Y.
                hStack = new Jagged1K { Infinite = Infinite }.Erode(inData.ToArray(), Int("Gravity"), Int("Life Time"), 0.01F, 0.47F, 0.2F, 0.0241F, 0.05F, 0F, 0.4F, Int("Falls"),
                                                                    0.92F, 0.006F, 5.0F, 0.05F, 0.05F, 13, Rain.X,
                                                                    Rain.Y, Int("Count"), false);

                hOut = hStack.OutPrime.To1DArray();

                slopeOut = hStack.Out2.To1DArray();

                // The two entries are kept in this order: the OutPrime data at index 0 and the
                // Out2 data at index 1.
                return new List<float[]>
                {
                    hOut,
                    slopeOut
                };
            }
            catch (Exception ex)
            {
                GlobalSettings.LogError(ex, this, inData, hStack, hOut, slopeOut);
                throw;
            }
        }
    }
}
