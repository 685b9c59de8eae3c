/*
 * Defines a paint stroke tool that reshapes the brushed height data by passing it to a Jagged1K
 * eroder. BuildParameters registers six integer settings, and ApplyModify reads them back by name
 * and feeds them, with fixed constants, into Erode. It then returns two float arrays taken from
 * the resulting HeightStack. Both methods report failures through ShowError and rethrow.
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
    public class Soil : Stroke
    {
        public Soil()
        {
            Name = "Soil";
            BrushFactor = 1.0f;
            BrushString = "YellowBrush";
            BrushColor = Colors.Purple;
            Icon = "icon_soil.png";
        }

        internal override void BuildParameters()
        {
            try
            {
                // These name strings are the keys ApplyModify later passes to Int, so renaming one
                // here means renaming its Int call too. Layers appears only in this tool, not in
                // the two WideFlow tools.
                Parameters = new ParamList
                {
                    new PInt("Size", 24, 127, 1) {Brush = ColorHelper.CreateBrush("Lime")},
                    new PInt("Power", 24, 12, 1) {Brush = ColorHelper.CreateBrush("DodgerBlue")},
                    new PInt("Bias", 24, 100, 1) {Brush = ColorHelper.CreateBrush("SkyBlue")},
                    new PInt("Seed", 1000, 99999, 1) {Brush = ColorHelper.CreateBrush("Yellow")},
                    new PInt("Layers", 7, 10, 4) {Brush = ColorHelper.CreateBrush("Teal")},
                    new PInt("Iterations", 24, 200, 1) {Brush = ColorHelper.CreateBrush("MediumPurple")}
                };
            }
            catch (Exception e)
            {
                e.ShowError(this);
                // Rethrowing after ShowError means the failure still reaches the caller; the
                // report does not swallow it.
                throw;
            }
        }

        internal override List<float[]> ApplyModify(float[] rawInput)
        {
            // Declared before the try and left null so the catch can hand ShowError whatever was
            // produced before the failure.
            HeightStack buff = null;
            float[] x = null, outExt = null;
            try
            {
                var jagged = new Jagged1K
                {
                    Infinite = Infinite
                };
                // Power fills the second slot, where the WideFlow tools pass SinkDepth, and Bias
                // and Layers follow Seed. The remaining floats and the 1 are fixed here, so users
                // cannot adjust them.
                buff = jagged.Erode(rawInput.D(),
                    Int("Power"),
                    Int("Seed"),
                    Int("Bias"),
                    Int("Layers"),
                    0f,
                    0f,
                    0f,
                    0f,
                    1.0f,
                    0f,
                    1f,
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
                // The list holds OutPrime at index 0 and Out2 at index 1.
                var rlist = new List<float[]> {x, outExt};
                // Only Soil sends this progress notice; the WideFlow tools return without it.
                OnNotifyProgress("Finished");
                return rlist;
            }
            catch (Exception e)
            {
                e.ShowError(this, rawInput, buff, x, outExt);
                throw;
            }
        }
    }
}
