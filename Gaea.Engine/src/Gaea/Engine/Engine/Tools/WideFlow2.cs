/*
 * Defines the "Wide Flow + Exorcism" paint stroke, which erodes the brushed heights through a
 * Jagged1K eroder. Its parameters and call pattern match WideFlow's, and only the fixed constants
 * passed to Erode differ. ApplyModify reads the five named settings, runs Erode and returns
 * OutPrime and Out2 as float arrays. Failures go to ShowError and are rethrown.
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
    public class WideFlow2 : Stroke
    {
        public WideFlow2()
        {
            Name = "Wide Flow + Exorcism";
            BrushFactor = 1.0f;
            BrushString = "YellowBrush";
            BrushColor = Colors.Yellow;
            Icon = "icon_wideflow_b.png";
        }

        internal override void BuildParameters()
        {
            try
            {
                // These are identical to WideFlow's settings, and the names must stay in step with
                // the Int calls below.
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
            // Initialised to null before the try so the handler can receive whatever exists at the
            // point of failure.
            HeightStack buff = null;
            float[] x = null, outExt = null;
            try
            {
                var jagged = new Jagged1K
                {
                    Infinite = Infinite
                };
                // Compared with WideFlow, the 1 moves from the fifth argument to the ninth and the
                // 10 moves from the ninth to the tenth. Every other argument, including SinkDepth
                // second and Power fourth, is unchanged.
                buff = jagged.Erode(rawInput.D(),
                    Int("SinkDepth"),
                    Int("Seed"),
                    Int("Power"),
                    0f,
                    0f,
                    -1f,
                    0f,
                    1f,
                    10f,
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
                // Returns OutPrime first and Out2 second, without a progress notice.
                return new List<float[]> {x, outExt};
            }
            catch (Exception e)
            {
                // Reports the input and any partial outputs before rethrowing, so callers still
                // see the exception.
                e.ShowError(this, rawInput, buff, x, outExt);
                throw;
            }
        }
    }
}
