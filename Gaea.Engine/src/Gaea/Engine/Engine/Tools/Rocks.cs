/*
 * Erodes the height data under a circular brush stroke with a Jagged1K eroder. SetParamList builds
 * six integer parameters. DrawStroke reads Intensity, Frequency, Adjust and Symmetry by name and
 * derives two values from Adjust. It returns the eroder's OutPrime and Out2 outputs as gray float
 * arrays, in that order.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Channel;
using Gaea.Engine.Core;
using Gaea.Engine.Core.Attributes;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Engine.Color;

namespace Gaea.Engine.Engine.Tools
{
    [Serializable]
    public class Rocks : Stroke
    {
        public Rocks()
        {
            Name = "Rocks";
            // DrawStroke passes this BrushFactor into Erode, so changing it alters the erosion,
            // not just the brush.
            BrushFactor = 0.46f;
            BrushString = "Circular";
            BrushColor = System.Windows.Media.Colors.PaleGreen;
            Icon = "Rocks";
        }

        internal override void SetParamList()
        {
            try
            {
                // Brush keys need not match parameter names: Adjust uses the Center key and
                // Falloff uses the Random key.
                Parameters = new Core.Parameters.ParamList
                {
                    new PInt("Intensity", 0, 999, 150)
                    {
                        Brush = ColorHelper.CreateBrush("Intensity")
                    },
                    new PInt("Frequency", 0, 999, 313)
                    {
                        Brush = ColorHelper.CreateBrush("Frequency")
                    },
                    new PInt("Adjust", 0, 999, 998)
                    {
                        Brush = ColorHelper.CreateBrush("Center")
                    },
                    new PInt("Falloff", 0, 999, 790) {Brush = ColorHelper.CreateBrush("Random")},
                    new PInt("Symmetry", 0, 999, 128)
                    {
                        Brush = ColorHelper.CreateBrush("Symmetry")
                    },
                    new PInt("Scale", 0, 999, 500)
                    {
                        Brush = ColorHelper.CreateBrush("Scale")
                    },
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, this);
                throw;
            }
        }

        internal override List<float[]> DrawStroke(float[] heightIn)
        {
            HeightStack result = null;
            float[] prime = null, chan2 = null;
            // Stays null, so Erode is called without progress options.
            Gaea.Engine.Core.Painter.ProgressOptions? progressOptions = null;
            try
            {
                var eroder = new Engine.Eroders.Jagged1K {Infinite = Infinite};
                // Adjust drives two arguments. With the default of 998 they are 998 * 0.1 = 99.8
                // and 1.008 - 998 * 0.0001 = 0.9082. As Adjust rises from 0 to 999, the second
                // falls from 1.008 to 0.9081.
                result = eroder.Erode(heightIn, Int("Intensity"), Int("Frequency"), this.BrushFactor, Int("Adjust") * 0.1f, 1.0f, 32, 1.008f - Int("Adjust") * 0.0001f, 0.8f,
                    0.06f, this.Rain.X, this.Rain.Y, this.Int("Symmetry"), progressOptions);
                prime = result.OutPrime.Gray();
                chan2 = result.Out2.Gray();
                return new List<float[]> { prime, chan2 };
            }
            catch (Exception e)
            {
                // Logs whatever was computed before the failure, with nulls for steps not reached,
                // then rethrows.
                Logger.Error(e, this, heightIn, result, prime, chan2);
                throw;
            }
        }
    }
}
