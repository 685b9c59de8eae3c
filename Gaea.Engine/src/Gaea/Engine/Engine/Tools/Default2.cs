/*
 * Implements the Ridge Builder stroke, which erodes the incoming heightfield with Jagged1K using
 * five user-set integers and returns the eroded grids flattened into a two-entry list. Unlike the
 * constructor's fixed brush settings, Bed Depth, Life Time, Sediment, Gravity and Count are read
 * by name when the stroke runs, so the names in InitParameters and PerformStroke must stay in
 * step. Progress is reported once both arrays exist, and any exception is logged with the partial
 * state and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Engine.Eroders;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
    public class Default2 : Stroke
    {
        public Default2()
        {
            Name        = "Ridge Builder";
            BrushFactor = 3.8F;
            BrushString = "Ridge";
            BrushColor  = Colors.Yellow;
            Icon        = "FA_adjust";
        }

        internal override void InitParameters()
        {
            try
            {
                Parameters = new ParamList
                {
                    new PInt("Count", 32, 1, 64),
                    new PInt("Bed Depth", 2, 1, 10),
                    new PInt("Sediment", 7, 1, 100),
                    new PInt("Life Time", 49, 23, 169),
                    new PInt("Gravity", 31, 1, 44)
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
                hStack = new Jagged1K { Infinite = Infinite }.Erode(inData.ToArray(), Int("Bed Depth"), Int("Life Time"), Int("Sediment"), 0.005F, 0.1F, 1F, 0.01F, 0.05F, 0F, 0.8F, 0.9F, 0.006F,
                                                                    1.63F, 10F, Int("Gravity"), 2, Rain.X,
                                                                    Rain.Y, Int("Count"), false);

                hOut = hStack.OutPrime.To1DArray();

                slopeOut = hStack.Out2.To1DArray();
                var list = new List<float[]>();
                list.Add(hOut);
                list.Add(slopeOut);
                // Progress is reported only after both arrays are built, so a failure in Erode or
                // in flattening skips this call and goes straight to the catch.
                OnNotifyProgress(1D);

                return list;
            }
            catch (Exception ex)
            {
                GlobalSettings.LogError(ex, this, inData, hStack, hOut, slopeOut);
                throw;
            }
        }
    }
}
