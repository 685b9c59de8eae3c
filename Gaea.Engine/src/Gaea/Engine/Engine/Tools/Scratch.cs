/*
 * Defines a stroke tool that sets its display name, brush settings and icon, and declares four
 * named integer parameters. Compile reads those parameters back by name and normalizes the
 * incoming heights. It then runs a Jagged1K erosion with them, the first twelve brush stroke
 * values, Intensity, Rain and a cancellation token, and returns the two result layers
 * denormalized.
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
    public class Scratch : Stroke {
        /// <summary>
        /// Custom Loader for Scratch
        /// </summary>
        public Scratch() {

            Name = "Scratches";
            BrushFactor = 0.02f;
            BrushString = "Scratch";
            BrushColor = System.Windows.Media.Colors.Aquamarine;
            Icon = "Scratches";

        }

        internal override void CreateParameters() {

            try {
                // Each name here is the key Compile later passes to Int, so renaming one requires
                // the same change there.
                Parameters = new ParamList {
                    new PInt("Angle", 0, 360, 200) {
                        Brush =  ColorHelper.CreateBrush("Scratch" + "Angle")
                    },
                    new PInt("Length", 0, 1000, 40) {
                        Brush =  ColorHelper.CreateBrush("Scratch" + "Length")
                    },
                    new PInt("Thickness", 0, 100, 30) {
                        Brush =  ColorHelper.CreateBrush("Scratch" + "Thickness")
                    },
                    new PInt("Wall", 0, 100, 50) {
                        Brush =  ColorHelper.CreateBrush("Scratch" + "Wall")
                    }};
            } catch (Exception e) {
                Reporter.Fatal(e, this);
                throw;
            }
        }

        internal override List<float[]> Compile(float[] data) {
            // These are declared outside the try so the catch can pass whatever was produced
            // before a failure, possibly still null, to Reporter.Fatal.
            HeightStack results = null;
            float[] im1 = null;
            float[] im2 = null;

            try {
                // Erode's arguments are positional: Length, Wall and Thickness, then BrushStroke
                // entries 0 to 11, with Angle after Rain. This order must be kept, and BrushStroke
                // needs at least twelve entries.
                results = new Jagged1K { Infinite = Infinite }.Erode(
                    data.Normalize(), Int("Length"), Int("Wall"), Int("Thickness"),
                    BrushStroke[0], BrushStroke[1], BrushStroke[2], BrushStroke[3],
                    BrushStroke[4], BrushStroke[5], BrushStroke[6], BrushStroke[7],
                    BrushStroke[8], BrushStroke[9], BrushStroke[10], BrushStroke[11],
                    Intensity, Rain.X, Rain.Y, Int("Angle"),
                    ErosionService.CancellationTokenSource.Token
                );

                im1 = results.OutPrime.Denormalize();
                im2 = results.Out2.Denormalize();

                // OutPrime comes first and Out2 second, and the progress notice fires only after
                // both have been converted.
                var output = new List<float[]> { im1, im2 };
                OnNotifyProgress("Stroke Added");
                return output;
            } catch (Exception e) {
                Reporter.Fatal(e, this, data, results, im1, im2);
                throw;
            }
        }
    }
}
