/*
 * Defines the Wide Flow paint stroke, which erodes the brushed height data through a Jagged1K
 * eroder. BuildParameters registers five integer settings, and ApplyModify reads them back by
 * name, passes them with fixed constants to Erode and returns the HeightStack's OutPrime and Out2
 * as float arrays. Errors are reported through ShowError and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Gaea.CE;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Engine.Eroders;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
    public class WideFlow : Stroke
    {
        public WideFlow()
        {
            Name = "Wide Flow";
            BrushFactor = 1.0f;
            BrushString = "YellowBrush";
            BrushColor = Colors.Yellow;
            Icon = "icon_wideflow_a.png";
        }

        internal override void BuildParameters()
        {
            try
            {
                // This list matches WideFlow2's exactly. SinkDepth takes the place of Soil's Bias
                // and Layers, and each name must match an Int call in ApplyModify.
                Parameters = new ParamList
                {
                    new PInt("Size", 24, 127, 1) {Brush = ColorHelper.CreateBrush("Lime")},
                    new PInt("SinkDepth", 8, 50, 12) {Brush = ColorHelper.CreateBrush("DodgerBlue")},
                    new PInt("Power", 24, 12, 1) {Brush = ColorHelper.CreateBrush("SkyBlue")},
                    new PInt("Seed", 1000, 99999, 1) {Brush = ColorHelper.CreateBrush("Yellow")},
                    new PInt("Iterations", 24, 200, 1) {Brush = ColorHelper.CreateBrush("MediumPurple")}
                };
            }
            catch (Exception e)
            {
                e.ShowError(this);
                throw;
            }
        }

        internal override List<float[]> ApplyModify(float[] rawInput)
        {
            // Kept null outside the try so the catch can report partial results.
            HeightStack buff = null;
            float[] x = null, outExt = null;
            try
            {
                var jagged = new Jagged1K
                {
                    Infinite = Infinite
                };
                // The order differs from Soil: SinkDepth comes second and Power fourth. The
                // constant run 0, 1, -1, 0, 10 is all that separates this tool from WideFlow2,
                // which passes 0, 0, -1, 0, 1, 10.
                buff = jagged.Erode(rawInput.D(),
                    Int("SinkDepth"),
                    Int("Seed"),
                    Int("Power"),
                    0f,
                    1f,
                    -1f,
                    0f,
                    10f,
                    0f,
                    0f,
                    0f,
                    0f,
                    0f,
                    0f,
                    Int("Iterations"),
                    1,
                    Rain.X,
                    Rain.Y,
                    Int("Size"),
                    A.Doc.GetKeywordModifier());
                x = buff.OutPrime.F();
                outExt = buff.Out2.F();
                // OutPrime is first and Out2 second, and no progress notice is sent.
                return new List<float[]> {x, outExt};
            }
            catch (Exception e)
            {
                // Rethrows after reporting, so the failure still propagates.
                e.ShowError(this, rawInput, buff, x, outExt);
                throw;
            }
        }
    }
}
