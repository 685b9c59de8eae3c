/*
 * Applies optional ImageMagick tone adjustments to the first input and commits the grayscale
 * result against heightfields[1]. Process takes the Magick image of heightfields[0] and runs up to
 * three stages in a fixed order: auto level, equalize, then gamma. Each stage is gated by a
 * boolean lookup. It then strips color and alpha and reads the pixels out as floats. The auto
 * level and equalize stages each clone the image first and blend that clone back over the adjusted
 * image. All images are disposed in a finally block before the result is committed.
 */
namespace Gaea.Layers.Utility
{
    using ImageMagick;

    using System;

    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Engine.Color;

    [Serializable]
    public class AutoFx : LayerBase
    {
        public AutoFx()
        {
            Name = "Auto FX";
            NodeType = NodeClass.Fx;
            IsCancellable = false;
            IsPrivate = false;
        }

        public override void InitializeLayer()
        {
            try
            {
                Parameters = new ParamList
                    {

                        new PTitle("Auto Level") { IsOpen = false },
                        new PBoolean("Enable", false),
                        new PDouble("Blend %", 1, 100, 50)
                        {
                            Brush = ColorHelper.CreateBrush("Green")
                        },

                        new PTitle("Equalize") { IsOpen = false },
                        new PBoolean("Enable", false),
                        new PDouble("Blend %", 1, 100, 50)
                        {
                            Brush = ColorHelper.CreateBrush("Blue")
                        },

                        new PTitle("Gamma Correction") { IsOpen = false },
                        new PBoolean("Enable", false),
                        new PBoolean("Auto Gamma", false),
                        new PDouble("Color Correction", 0.1, 5, 1)
                        {
                            Brush = ColorHelper.CreateBrush("Red")
                        }
                    };

                base.InitializeLayer();
            }
            catch (Exception e)
            {
                e.ConsoleException(this);
                throw;
            }
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            float[] output = null;
            MagickImage image = null;
            ImageMagick.MagickImage blurred = null;
            ImageMagick.MagickImage amped = null;

            try
            {
                image = heightfields[0].Magick;

                try
                {
                    if (Bool("Auto Level"))
                    {
                        blurred = image.Clone() as ImageMagick.MagickImage;
                        image.AutoLevel();
                        // Blends the pre-level clone back in. The argument is "20," followed by
                        // 100 minus a fifth of the Auto Level value, truncated. A value of 50
                        // gives "20,90" and a value of 100 gives "20,80".
                        image.Composite(blurred, CompositeOperator.Blend, string.Format("20,{0}", 100 - (int)(Float("Auto Level") * .2)));
                    }


                    if (Bool("Equalize"))
                    {
                        // Cloned after the auto level stage, so when both stages run this copy
                        // already holds the leveled and blended pixels.
                        amped = image.Clone() as ImageMagick.MagickImage;
                        image.Equalize();
                        image.Composite(amped, CompositeOperator.Blend, string.Format("20,{0}", 100 - (int)(Float("Equalize") * .2)));
                    }

                    if (Bool("Gamma Correction"))
                    {
                        // Auto Gamma takes priority; the Color Correction value is only read when
                        // it is off.
                        if (Bool("Auto Gamma"))
                        {
                            image.AutoGamma();
                        }
                        else
                        {
                            image.GammaCorrect(Float("Color Correction"));
                        }
                    }

                    image.ColorType = ColorType.Grayscale;
                    image.Alpha(AlphaOption.Off);
                    // The pixels are read out here, before the finally block disposes the image.
                    output = image.ToFloatArray();
                }
                finally
                {
                    // Runs even when a stage throws, so the source image and any clones are
                    // released. A clone stays null, and is skipped, when its stage did not run.
                    if (image != null)
                        image.Dispose();
                    if (blurred != null)
                        blurred.Dispose();
                    if (amped != null)
                        amped.Dispose();
                }

                Commit(context, "Source", heightfields[1], new Heightfield(output), mask, false);
                return true;
            }
            catch (Exception e)
            {
                e.ConsoleException(this, context, heightfields, mask, output, image, blurred, amped);
                throw;
            }
        }
    }
}
