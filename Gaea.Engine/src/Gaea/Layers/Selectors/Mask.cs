/*
 * Builds a grayscale mask heightfield from an image file, resizing it to the build's output size
 * and optionally blurring it. InitializeLayer registers the blur, loop and invert parameters and
 * configures the input ports. Process then picks one of two paths by TypeVal. The first path blurs
 * repeatedly with ImageMagick; the second converts the image to a float array and blurs it with
 * FixedHE.BlurExp. Both hand the final array to OutputHeightfield; when no file exists, the first
 * path substitutes a black image and the second outputs an all-zero array.
 */
namespace Gaea.Layers.Selectors
{
    using System;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using Gaea;
    using Gaea.Engine.Core;
    using Gaea.Engine.Core.Cache;
    using Gaea.Engine.Core.Layer;
    using Gaea.Engine.Core.Parameters;
    using Gaea.Engine.Core.Node;
    using Gaea.Engine.Core.Serialize;
    using Gaea.Engine.Core.Types;
    using ImageMagick;
    using LayerData;

    [Serializable]
    public class Mask : LayerBase
    {
        /// <summary>
        /// Sets the display name and node class, and starts with MaskEnabled off and EditingEnabled
        /// on.
        /// </summary>
        public Mask()
            : base()
        {
            base.ShortName = "Mask";

            base.NodeClassification = Gaea.Engine.Core.Node.NodeClass.Tools;

            this.MaskEnabled = false;
            this.ControlText = LockedConstants.Mask;
            this.EditingEnabled = true;
        }

        // add your layer's default settings
        public override void InitializeLayer()
        {
            try
            {
                var layer = this;

                // initialize parameters by creating the parameter list and adding
                // parameters in the order they should be displayed to the user
                var paramlist = new ParamList();
                // Parameters appear to the user in the order they are added: title, blur amount,
                // loop count, then invert.
                paramlist.Add(new PTitle(LockedConstants.MaskText, BakeStep == 0)
                              .WithDrawLine(Gaea.Graphics.Graph.NodeGraph.DisableTitleLines == false));

                paramlist.Add(new PDouble(LockedConstants.BlurText, LockedConstants.DF_MaskBlur, LockedConstants.MaskBlurRangeMin, LockedConstants.MaskBlurRangeMax, true)
                              .WithSlider(SliderColors(LockedConstants.BlueSlider)));
                paramlist.Add(new PInt(LockedConstants.LoopText, LockedConstants.DF_MaskLoop, LockedConstants.MaskLoopRangeMin, LockedConstants.MaskLoopRangeMax)
                              .WithSlider(SliderColors(LockedConstants.BlueSlider)));
                paramlist.Add(new PBool(LockedConstants.InvertText, LockedConstants.DF_MaskInvert));
            
                // The calls after SetParameters run once the parameter list exists. They set the
                // first input port's enabled state and mask processor type, set the second port's
                // file property to the mask type, and then check dependencies.
                SetParameters(layer, paramlist);
                OnEnabledChanged(PortInputs[0], Enabled);
                SetMaskProcessorType(PortInputs[0].One, true);
                SetFilePropState(PortInputs[1].One, LockedConstants.TypeMask);
                ValidateDependencies();

            }
            catch (Exception ex)
            {
                // Logs the failure against this layer, then rethrows with a bare throw so the
                // original stack trace is kept.
                Errors.OutputInternalError(ex, this);
                throw;
            }

        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            // Locals are declared before the try so the catch block can pass every one of them to
            // the error log.
            MagickImage MI = null;
            float blur = 0f;
            double inputBlur = 0d;
            Vector2D res = default(Vector2D);
            int i = 0;
            MagickImage img = null;
            float[] data = null;
            float loop = 0f;

            try
            {
                // TypeVal chooses the processing path; any other value skips both branches and
                // just returns false.
                if (TypeVal == LockedConstants._ImageMask)
                {
                    MI = imgTypeMask;

                    // Uses the cached copy of the file when it exists, otherwise a black image
                    // already at the output size, so later steps still produce a full-size grid.
                    MI = FileExists() ? new MagickImage(CacheManager.GetMagickImage(GetFilenameSafe())) : new MagickImage(MagickColors.Black, context.OutputSize.X, context.OutputSize.Y);
                    MI.ColorType = ColorType.Grayscale;
                    MI.Alpha(AlphaOption.Off);
                    // Forces the image to the output grid size so DataGet yields one value per
                    // output cell.
                    MI.AdaptiveResize(context.OutputSize.X, context.OutputSize.Y);
    
                    // Scales blur to the resolution with 1024 as the reference width: at 2048
                    // pixels wide blur is 2, so one setting covers the same share of the image at
                    // any size.
                    blur = context.OutputSize.X / 1024f;

                    inputBlur = getBlur();

                    // A zero blur setting skips the loop entirely. Otherwise the ImageMagick blur,
                    // with radius and sigma both scaled by blur, runs getLoop() times, each pass
                    // softening the previous result.
                    if (inputBlur != 0)
                    {
                        for (i = 0; i < getLoop(); i++)
                        {
                            MI.Blur(1.05555555555 * blur, inputBlur * 7.0833333333 * blur);
                        }
                    }

                    OutputHeightfield(context, LockedConstants.Output, null, MI.DataGet(), null);

                    // Disposed after its data has been handed to OutputHeightfield.
                    MI.Dispose();
                }

                else if (TypeVal == LockedConstants._ImageMask2)
                {
                    // When no file exists, img becomes imgTypeMask itself, and the reference check
                    // on the next line detects that case.
                    img = FileExists() ? new MagickImage(CacheManager.GetMagickImage(GetFilenameSafe())) : imgTypeMask;
                    if (img == imgTypeMask)
                    {
                        // Sends a zero-filled grid of OutputSize.X × OutputSize.Y values and
                        // returns before imgTypeMask is modified or disposed.
                        OutputHeightfield(context, LockedConstants.Output, null, new float[context.OutputSize.X * context.OutputSize.Y], null);
                        return false;
                    }
                    img.ColorType = ColorType.Grayscale;
                    img.Alpha(AlphaOption.Off);
                    // Plain Resize here, unlike the AdaptiveResize used in the first path.
                    img.Resize(context.OutputSize.X, context.OutputSize.Y);

                    // The image is disposed as soon as its data array is taken; the later steps
                    // work only on data.
                    data = img.DataGet();
                    img.Dispose();

                    loop = (float)getBlur();
                    if (loop != 0)
                    {
                        var fHE = new FixedHE();
                        // The radius is blur × 0.5/1024 × width, floored at 1. Blur 10 at width
                        // 2048 gives 10; blur 1 at width 1024 gives 0.5, which becomes 1.
                        // getLoop() is passed as the last argument.
                        data = fHE.BlurExp(data, context.OutputSize.X, System.Math.Max(1, loop * (0.5f / 1024f) * context.OutputSize.X), getLoop());
                    }

                    OutputHeightfield(context, LockedConstants.Output, null, data, null);
                }

                // Both branches also end here with false; results reach the graph only through
                // OutputHeightfield.
                return false;
            }
            catch (Exception ex)
            {
                Errors.OutputInternalError(ex, this, context, heightfields, mask, MI, blur, inputBlur, res, i, img, data, loop);
                throw;
            }
        }

    }
}
