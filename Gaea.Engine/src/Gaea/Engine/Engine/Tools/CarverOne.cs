/*
 * Defines a brush stroke that erodes the incoming heightfield with Jagged1K and returns two
 * flattened layers from the result. InitParameters builds three integer parameters, and
 * PerformStroke reads them back by name through Int, so those names must match exactly; every
 * other Erode argument is fixed. Failures in either method are logged with whatever state exists,
 * then rethrown.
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
    public class CarverOne : Stroke
    {
        public CarverOne()
        {
            Name        = "Carver I";
            BrushFactor = 5F;
            BrushString = "Ridge";
            BrushColor  = System.Windows.Media.Colors.OrangeRed;
            Icon        = "FA_magnet";
        }
        internal override void InitParameters()
        {
            // Logging and then rethrowing with a bare throw keeps the original stack trace while
            // still recording which stroke failed.
            try
            {
                Parameters = new ParamList
                {
                    new PInt("Count", 32, 1, 64) { Brush = ColorHelper.CreateBrush("Process") },
                    new PInt("Gravity", 32, 1, 44) { Brush = ColorHelper.CreateBrush("Fidelity") },
                    new PInt("Life Time", 49, 23, 169) { Brush = ColorHelper.CreateBrush("Realism") }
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
            // These are declared outside the try so the catch can pass them to the logger; any not
            // yet assigned when a failure occurs are still at their default values.
            HeightStack hStack = default;

            float[] hOut = default, slopeOut = default;

            try
            {
                hStack = new Jagged1K { Infinite = Infinite }.Erode(inData.ToArray(), Int("Gravity"), Int("Life Time"), 0.01F, 0.6F, 1F, 0.0057F, 0.05F, 0F, 0.8F, 0.6F, 0.006F, 5.0F, 2.0F, 0F,
                                                                    Rain.X,
                                                                    Rain.Y, Int("Count"));

                hOut = hStack.OutPrime.To1DArray();

                slopeOut = hStack.Out2.To1DArray();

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
