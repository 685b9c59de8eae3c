/*
 * Builds a dune heightfield using one of two methods, picked by the Method choice. DC builds the
 * parameter list and the output port. GC shows or hides controls by their list position to match
 * the chosen method. YC reruns GC, reads Fast Mode and hands the image to ClassicDunes (Dune Sea)
 * or RandomDunes. Both paths make a float mask as wide as the image, run it through the dune
 * generator, then blur it using Softness and filter it using Sharpness. The result goes to
 * SetTarget as the Output heightfield.
 */
using System;
using Gaea.Core;
using Gaea.Engine.Core.Utility;
using System.Collections.Generic;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Cache;
using System.Windows.Media;
using Gaea.Engine.Core.MethodFactory;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class Dunes : LayerBase
    {
        /// <summary>
        /// Sets the node name, marks it as a slow, cancellable primitive and fixes Version and
        /// Variant.
        /// </summary>
        public Dunes()
        {
            Name = "Dunes";
            NodeType = NodeClass.Primitive;
            
            // metadata
            IsFast = false;
            IsCancellable = true;
            PerceptualSpeed = 2;
            Version = 2;

            Variant = 1;
        }

        /// <summary>
        /// Builds the parameter list. Entry 2 drives both methods, entries 3 to 9 drive the Dune Sea
        /// method and entries 10 to 14 drive Random Dunes. GC depends on these indices, so inserting or reordering entries
        /// shifts which controls it toggles.
        /// </summary>
        public override void DC()
        {
            // StartGroup on Turbulence Small and Wind Direction Small splits the Dune Sea sliders
            // into three groups: scale, turbulence and direction.
            Parameters = new ParamList()
            {
                // structure
                new PTitle("Structure"),
                new PChoice("Method", 0){Choices = new List<string> { "Dune Sea", "Random Dunes" }},
                new PBoolean("Fast Mode", false),
                new PBoolean("Single Pass", false),

                // Dune Sea
                new PDouble("Scale Small", 0.4f, 0.05,1, false){DisplayName = "Small", DisplayType =
                    ParameterDisplayType.Percentage, Brush = SliderColors.orange1},

                new PDouble("Scale Large", 0.1f, 0.05,1, false){
                    DisplayName = "Large", DisplayType = ParameterDisplayType.Percentage, Brush = SliderColors.orange2},

                new PDouble("Turbulence Small", 0.4f, 0.1f,1, false){StartGroup = true, DisplayName = "Undulation",
                    DisplayType = ParameterDisplayType.Percentage, Brush = SliderColors.blue1},

                new PDouble("Turbulence Large", 0.4f, 0.15f,1, false){DisplayName = "Wind Channels",
                    DisplayType = ParameterDisplayType.Percentage, Brush = SliderColors.blue2},

                new PInt("Wind Direction Small", 0, 0,360){DisplayName = "Direction (Small)", Brush = SliderColors.yellow1, StartGroup = true},
                new PInt("Wind Direction Large", 0, 0,360){DisplayName = "Direction (Large)", Brush = SliderColors.yellow2},

                // Random Dunes
                new PDouble("Scale", 0.25, 0.1, 0.5){DisplayName = "Scale",
                    DisplayType = ParameterDisplayType.Percentage, Brush = SliderColors.orange1},
                new PInt("Wind Direction", 0, 0, 360){DisplayType = ParameterDisplayType.Angle, Brush = SliderColors.yellow1},

                new PChoice("Dune Type", 0, new []{"A", "B", "C", "D"}),
                new PChoice("Chaos", 1, new []{"None", "Low", "Medium", "High"}),
                new PChoice("Undulation", 1, new []{"None", "Low", "Medium", "High"}),

                new PTitle("Shape"),
                new PInt("Softness",10,1,50),
                new PInt("Sharpness", 1,1,50),
                new PDouble("Height", 0.25, 0.1f, 1.0){Brush = SliderColors.green1, StartGroup = true},

                Mathf.Seed()
            };

            Ports.Create(true);

            base.DC();
        }

        public override void GC()
        {
            // The choice index is 0 for Dune Sea and 1 for Random Dunes; YC switches on the same
            // two values.
            int mMode = GetValue("Method", 0);

            // These are index-based toggles. With the current list, 2 is Fast Mode, used by both
            // methods, and 3 to 9 are Single Pass and the six Dune Sea sliders.
            Parameters[2].IsVisible = true;
            Parameters[3].IsVisible = mMode == 0;
            Parameters[4].IsVisible = mMode == 0;
            Parameters[5].IsVisible = mMode == 0;
            Parameters[6].IsVisible = mMode == 0;
            Parameters[7].IsVisible = mMode == 0;
            Parameters[8].IsVisible = mMode == 0;
            Parameters[9].IsVisible = mMode == 0;

            Parameters[10].IsVisible = mMode == 1;
            Parameters[11].IsVisible = mMode == 1;
            Parameters[12].IsVisible = mMode == 1;
            Parameters[13].IsVisible = mMode == 1;
            Parameters[14].IsVisible = mMode == 1;

            // Index 15 is shown only in Dune Sea mode.
            Parameters[15].IsVisible = mMode == 0;

            if (mMode == 0)
            {
                // These three controls are looked up by name, so reordering the list does not
                // shift them. They hide under Single Pass because ClassicDunes then skips the
                // large-dune layer that reads them.
                bool simple = GetValue("Single Pass", false);

                Parameters.Get("Scale Large", 0.0).IsVisible = !simple;
                Parameters.Get("Turbulence Large", 0.0).IsVisible = !simple;
                Parameters.Get("Wind Direction Large", 0).IsVisible = !simple;
            }
        }

        private void RandomDunes(Core.Algorithms.ImageBase image, Heightfield inA, bool fast)
        {
            int sizeX = image.Size.X;

            // Each table maps a four-entry choice index to a float, so indices 0 to 3 stay in
            // bounds. Chaos reads softnessTable, Undulation reads sharpnessTable and Dune Type
            // reads heightTable. For example, Chaos "Medium" is index 2, giving 0.64, and Dune
            // Type "D" is index 3, giving 0.05.
            var softnessTable = new[] {0.12f, 0.36f, 0.64f, 0.96f};
            var sharpnessTable = new[] { 0.96f, 0.64f, 0.36f, 0.16f };
            var heightTable = new[] { 0.01f, 0.15f, 0.30f, 0.05f };

            float chaos = softnessTable[GetValue("Chaos", 0)];
            float undulation = sharpnessTable[GetValue("Undulation", 0)];
            float type = heightTable[GetValue("Dune Type", 0)];

            // Scale is clamped to 0.1–0.5 and then quartered, so the default 0.25 becomes 0.0625.
            // The direction in degrees is turned into negated radians, so 90 becomes −π/2 ≈
            // −1.571.
            float[] mask = Core.Algorithms.FractalTerracing.Create(sizeX, Mathf.Clamp(GetValue("Scale"), 0.1f, 0.5f) * 0.25f, chaos,
                undulation, -GetInt("Wind Direction") / 360f * 2f * (float)Math.PI, GetInt("Seed"));

            mask = Core.Algorithms.BlendFloat.AddValue(mask,0f, GetValue("Height") * 0.08f);

            // The Dune Type value is the third argument. Seed + 2 keeps this pass from reusing the
            // terracing seed.
            mask = Core.Algorithms.Dunes.Generate(mask,image.Size.X, type, 0.5f, true, 0f, Core.Algorithms.Dunes.DuneProfile.Classic, 0f, 12, 0f, false, 1,
                Core.Algorithms.Dunes.EdgeMode.Standard, Core.Algorithms.Dunes.WindMode.Standard, GetInt("Seed") + 2, null, 0f, 45f, 0.45f);

            // The radius is max(1, 0.00025 × width): 1024 gives 1 and 8192 gives 2.048. The last
            // argument is Softness + 10, so the default 10 gives 20.
            mask = new Core.Algorithms.GaussianBlur().Apply(mask, sizeX, Math.Max(1f, 0.00025f * sizeX), GetInt("Softness") + 10);
            // Sharpness is offset by 5 here and by 2 in ClassicDunes. This is the only call in
            // this path that uses the fast flag.
            Core.Algorithms.MathOps.FURN.ApplyAdaptive(ref mask, GetInt("Sharpness") + 5, 1f, 0.02f, false, fast);

            SetTarget(image,"Output", null, new Heightfield(mask), inA);
        }

        private void ClassicDunes(Core.Algorithms.ImageBase image, Heightfield inA, bool fast)
        {
            int sizeX = image.Size.X;
            // The gradient is centred on the image, with size width × Scale Small × 0.1: 1024 ×
            // 0.4 gives 40.96. Wind Direction Small is passed in as given.
            float[] smallDuneMask = Core.Algorithms.RadialGradient.Create(sizeX, sizeX / 2f, sizeX / 2f, sizeX * (GetValue("Scale Small") * 0.1f), GetInt("Wind Direction Small"),
                Core.Algorithms.RadialGradient.GradientMode.Standard);

            // Scale Small is used again as the generator's scale, and Turbulence Small is
            // multiplied by 1.15. Seed + 1 sets this layer apart from the large layer, which uses
            // Seed + 2.
            smallDuneMask = Core.Algorithms.Dunes.Generate(smallDuneMask, sizeX, GetValue("Scale Small"), GetValue("Turbulence Small") * 1.15f, true, 0f, Core.Algorithms.Dunes.DuneProfile.Classic, 0f, 12, 0.5f, false, 1,
                Core.Algorithms.Dunes.EdgeMode.Standard, Core.Algorithms.Dunes.WindMode.Standard, GetInt("Seed") + 1, null, 0f, 45f, 0.45f);
            smallDuneMask = Core.Algorithms.BlendFloat.AddValue(ref smallDuneMask, 0f, 0.02f);
            Core.Algorithms.MathOps.FURN.Apply(ref smallDuneMask, 10, 1f, 0.05f, false);

            float[] final;

            // With Single Pass on, only the small-dune mask goes on to the shared blur and filter
            // steps.
            if (!GetValue("Single Pass", false))
            {
                // The size factor here is 0.5 rather than 0.1: width 1024 with Scale Large 0.1
                // gives 51.2.
                float[] largeDuneMask = Core.Algorithms.RadialGradient.Create(sizeX, sizeX / 2f, sizeX / 2f, sizeX * (GetValue("Scale Large") * 0.5f), GetInt("Wind Direction Large"),
                    Core.Algorithms.RadialGradient.GradientMode.Standard);
                // Scale Large gets 0.3 added and Turbulence Large is doubled, which pushes this
                // layer toward bigger, stronger shapes than the small layer.
                largeDuneMask = Core.Algorithms.Dunes.Generate(largeDuneMask, sizeX, GetValue("Scale Large") + 0.3f, GetValue("Turbulence Large") * 2f, true, 0f, Core.Algorithms.Dunes.DuneProfile.Classic, 0f, 12, 0.4f, false, 1,
                    Core.Algorithms.Dunes.EdgeMode.Standard, Core.Algorithms.Dunes.WindMode.Standard, GetInt("Seed") + 2, null, 0f, 45f, 0.45f);
                largeDuneMask = Core.Algorithms.BlendFloat.AddValue(ref largeDuneMask, 0f, 0.02f);

                Core.Algorithms.MathOps.FURN.ApplyAdaptive(ref largeDuneMask, 3, 1f, 0.1f, false, fast);
                // The two layers are merged into the array that the shared steps below process.
                final = Core.Algorithms.Channel.Combine(ref smallDuneMask, ref largeDuneMask, 1f, 7);
            }
            else
            {
                final = smallDuneMask;
            }

            final = new Core.Algorithms.GaussianBlur().Apply(final, sizeX, Math.Max(1f, 0.00025f * sizeX), GetInt("Softness") + 10);
            Core.Algorithms.MathOps.FURN.ApplyAdaptive(ref final, GetInt("Sharpness") + 2, 1f, 0.1f, false, fast);
            final = Core.Algorithms.BlendFloat.Remap(final, sizeX);
            // Height is scaled by 0.03, so the default 0.25 adds 0.0075 as the last argument.
            final = Core.Algorithms.BlendFloat.AddValue(final, 0.05f, GetValue("Height") * 0.03f);

            SetTarget(image, "Output", null, new Heightfield(final), inA);
        }

        public override bool YC(Core.Algorithms.ImageBase image, ref Heightfield[] inMulti, ref Heightfield inA)
        {
            // Running GC first brings control visibility in line with the stored Method before
            // generation starts.
            GC();

            int method = Parameters.GetChoice("Method", 0).Value;
            bool fast = GetValue("Fast Mode", false);
                
            // A Method value other than 0 or 1 runs neither path, yet the method still returns
            // true.
            switch (method)
            {
                case 0: ClassicDunes(image, inA, fast);
                    break;
                case 1: RandomDunes(image, inA, fast);
                    break;
            }
            return true;
        }

        
    }
}
