/*
 * Defines a sediment stroke tool that declares five named integer parameters, including a Depth
 * value the Scratch tool lacks. Compile normalizes the input heights and runs a Jagged1K erosion
 * with those parameters, the first eleven brush stroke values, Intensity, Rain and a cancellation
 * token. It returns the two denormalized result layers as a pair.
 */
using System;
using System.Collections.Generic;
using Gaea.Engine.Engine.Color;
using Gaea.Engine.Core.Painter;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Engine.Eroders;
using Gaea.Engine.Core;

namespace Gaea.Engine.Engine.Tools {
    [Serializable]
    public class Sedi1 : Stroke {
        /// <summary>
        /// Custom Loader for Sedi1
        /// </summary>
        public Sedi1() {

            Name = "Sediment Images - 1";
            BrushFactor = 0.04f;
            BrushString = "SedimentBrush";
            BrushColor = System.Windows.Media.Colors.LightSkyBlue;
            Icon = "Sedi1Icon";

        }

        internal override void CreateParameters() {

            try {
                Parameters = new ParamList {
                    new PInt("Angle", 0, 360, 220),
                    new PInt("Length", 0, 1000, 90),
                    new PInt("Thickness", 0, 100, 40),
                    new PInt("Wall", 0, 100, 60),
                    new PInt("Depth", 0, 100, 30)};
            } catch (Exception e) {
                Reporter.Fatal(e, this);
                throw;
            }
        }

        internal override List<float[]> Compile(float[] data) {
            HeightStack results = null;
            float[] im1 = null;
            float[] im2 = null;

            try {
                // Unlike Scratch, Erode here gets only BrushStroke entries 0 to 10, followed by
                // Depth. BrushStroke must therefore hold at least eleven entries, and the
                // positional order must be kept.
                results = new Jagged1K { Infinite = Infinite }.Erode(
                    data.Normalize(), Int("Length"), Int("Wall"), Int("Thickness"),
                    BrushStroke[0], BrushStroke[1], BrushStroke[2], BrushStroke[3],
                    BrushStroke[4], BrushStroke[5], BrushStroke[6], BrushStroke[7],
                    BrushStroke[8], BrushStroke[9], BrushStroke[10],
                    Int("Depth"), Intensity, Rain.X, Rain.Y, Int("Angle"),
                    ErosionService.CancellationTokenSource.Token
                );

                im1 = results.OutPrime.Denormalize();
                im2 = results.Out2.Denormalize();

                var output = new List<float[]> { im1, im2 };
                OnNotifyProgress("Stroke Added");
                return output;
            } catch (Exception e) {
                // Logs the input and any partial results, which stay null for steps not reached,
                // then rethrows with the original stack trace.
                Reporter.Fatal(e, this, data, results, im1, im2);
                throw;
            }
        }
    }
}
