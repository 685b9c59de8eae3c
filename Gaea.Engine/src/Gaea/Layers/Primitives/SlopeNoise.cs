/*
 * SlopeNoise builds a slope-noise heightfield with ImageMagick. It starts from a tiny gradient
 * image, adds seeded Gaussian noise, enlarges it to the target size and rotates it when Direction
 * is not 0. It then warps the image with displacement maps made from XKE.W noise. Stratified mode
 * displaces eight times, at reduced strength and with a different seed on each pass, while plain
 * mode displaces once. Both the finishing path and the cancellation paths dispose the images they
 * created.
 */
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using ImageMagick;
using System.Windows.Media;

namespace Gaea.Layers.Primitives
{
    using A;
    [System.Serializable]
    public class SlopeNoise : LayerBase
    {
        public SlopeNoise()
        {
            Name = "SlopeNoise";
            NodeType = NodeClass.Primitive;
            IsCancellable = true;
            Keywords = "sn";
        }

        public override void DC()
        {
            SolidColorBrush brush1 = KAA.EC(SliderColors.yellow1);
            SolidColorBrush brush2 = KAA.EC(SliderColors.yellow3);
            SolidColorBrush brush3 = KAA.EC(SliderColors.green1);

            Parameters = new ParamList
            {
                new PDouble("Scale", 0.7, 0.0, 1.0, false) { Brush = brush1},
                new PDouble("Displacement", 0.15, 0.04, 0.4, false) { Brush = brush2},
                new PInt("Direction", 0, 0, 360) { Brush = brush3},
                new PBoolean("Stratified", false),
                EZA.O("Seed", 0),
            };

            Ports.U(true);
            base.DC();
        }

        public override bool YC(FZA context, ref Heightfield[] inputs, ref Heightfield output)
        {
            MagickImage result = new MagickImage(MagickColors.Black, context.Size.X, context.Size.Y)
            {
                VirtualPixelMethod = VirtualPixelMethod.Mirror
            };
            result.Progress += TM;

            // A smaller Scale gives a larger gradient grid. Scale 0.7 gives 10 - (int)4.2 = 6,
            // Scale 0 gives 10 and Scale 1 gives 4, so a higher Scale leaves fewer noise pixels to
            // stretch across the output.
            int scale = 10 - (int)(GM("Scale") * 6);
        
            result.Read("gradient:", scale, scale);
            
            // Seeding the ImageMagick generator makes AddNoise repeatable for the same Seed.
            MagickNET.SetRandomSeed(YM("Seed"));
            // The Triangle filter is set before Resize, so the tiny noise image is interpolated
            // linearly when it is enlarged.
            result.FilterType = FilterType.Triangle;
            result.AddNoise(NoiseType.Gaussian);

            result.Resize(context.Size.X, context.Size.Y);
            result.Alpha(AlphaOption.Off);
            result.ColorType = ColorType.Grayscale;
            result.ColorSpace = ColorSpace.LinearGray;
            
            // Rotation is skipped at the default Direction of 0.
            if (YM("Direction") != 0)
            {
                TVE.XC(ref result, (float)YM("Direction"), EFE.CFE.S);
            }

            result.ColorType = ColorType.Grayscale;
            result.Alpha(AlphaOption.Off);
            
            if (QM("Stratified", false))
            {
                // Composite noise to actual image
                for (int i = 0; i < 8; i++)
                {
                    var noise = XKE.W(context.Size, FKE.C, 0.4f, 10, 0, 0, 0, 0, YM("Seed") + i, 0, 0, 1f, 1f);
                    MagickImage noiseM = TVE.CS(noise);

                    // Cancellation is checked after each noise map is made. Both images are
                    // disposed before the method returns false.
                    if (JAA.CancellationPending)
                    {
                        noiseM.Dispose();
                        result.Dispose();
                        return false;
                    }

                    // With Mirror virtual pixels, displacement near the edges samples reflected
                    // pixels instead of the background.
                    noiseM.VirtualPixelMethod = VirtualPixelMethod.Mirror;
                    // Each of the eight passes uses two thirds of the plain strength. Displacement
                    // 0.15 at size 1024 gives (int)101.376 = 101 pixels, against (int)153.6 = 153
                    // in single mode.
                    int displacement = (int) (GM("Displacement") * 0.66 * context.Size.X);
                    result.Composite(noiseM, CompositeOperator.Displace, $"{displacement}x{displacement}");
                    noiseM.Dispose();
                    JAA.FC(i, 8);
                }
            }
            else
            {
                // Composite noise to actual image
                var data = XKE.W(context.Size, FKE.C, 0.4f, 10, 0, 0, 0, 0, YM("Seed"), 0, 0, 1f, 1f);
                MagickImage noise = TVE.CS(data);

                if (JAA.CancellationPending)
                {
                    noise.Dispose();
                    result.Dispose();
                    return false;
                }

                noise.VirtualPixelMethod = VirtualPixelMethod.Mirror;
                int displacement = (int) (GM("Displacement") * context.Size.X);
                result.Composite(noise, CompositeOperator.Displace, $"{displacement}x{displacement}");
                noise.Dispose();
            }

            result.ColorType = ColorType.Grayscale;
            result.Alpha(AlphaOption.Remove);
            
            RM(context, "Output", null, new Heightfield(TVE.MS(result)), output, true);

            result.Dispose();

            return true;
        }
    }
}
