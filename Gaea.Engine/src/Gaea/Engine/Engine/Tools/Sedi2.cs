/*
 * Defines a second sediment stroke tool that matches Sedi1 in parameters and erosion call. It
 * differs only in name, brush factor, brush string, icon and a default Length of 80 instead of 90.
 * Compile normalizes the heights, erodes them with Jagged1K and returns the denormalized OutPrime
 * and Out2 layers in that order.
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
    public class Sedi2 : Stroke {
        /// <summary>
        /// Custom Loader for Sedi2
        /// </summary>
        public Sedi2() {

            Name = "Sediment Images - 2";
            BrushFactor = 0.06f;
            BrushString = "Scratch";
            BrushColor = System.Windows.Media.Colors.LightSkyBlue;
            Icon = "Sedi2Icon";

        }

        internal override void CreateParameters() {

            try {
                // Compile looks up each of these by name through Int, so the names here and there
                // must match exactly.
                Parameters = new ParamList {
                    new PInt("Angle", 0, 360, 220),
                    new PInt("Length", 0, 1000, 80),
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
                // Arguments are positional: BrushStroke entries 0 to 10 come before Depth, and
                // Angle comes after Rain. At least eleven BrushStroke entries are needed.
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
                // Progress is reported only after both layers are denormalized; a failure before
                // that skips the notice and goes to Reporter.Fatal.
                OnNotifyProgress("Stroke Added");
                return output;
            } catch (Exception e) {
                Reporter.Fatal(e, this, data, results, im1, im2);
                throw;
            }
        }
    }
}
