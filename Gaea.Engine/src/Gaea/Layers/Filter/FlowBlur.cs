/*
 * Blurs the first input heightfield with ImageMagick's adaptive blur, optionally working on
 * negated values, then commits a grayscale image to the "Output" slot and reports 100 percent
 * progress. Both width parameters are fractions of the build size's Y dimension.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;

namespace Gaea.Layers.Filter
{
    [Serializable]
    public class FlowBlur : LayerBase
    {
        public FlowBlur()
        {
            Name      = "Flow Blur";
            IsPrivate = true;
        }

        public override void InitializeLayer()
        {
            var paramList = new ParamList()
            {
                new PDouble("WidthX", 0.001f, 0.0f, 1.0f, false),
                new PDouble("WidthY", 0.001f, 0.0f, 1.0f, false),
                new PDouble("Sigma", 0.0f, 0.0f, 200.0f, false),
                new PBoolean("Invert", false)
            };

            Parameters = paramList;
            base.InitializeLayer();
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            var flow    = heightfields[0].Magick;
            // Both widths scale by context.Size.Y; for example, the default 0.001 at a Y size of
            // 1024 gives 1.024.
            var kWidthX = Float("WidthX") * context.Size.Y;
            var kWidthY = Float("WidthY") * context.Size.Y;
            var kSigma  =        Float("Sigma");

            var kInvert = Bool("Invert", false);
            // Negating before the blur and again after it makes the blur act on inverted values
            // while the output keeps the original polarity.
            if (kInvert)
            {
                flow.Negate();
            }

            // Magick.NET's AdaptiveBlur takes a radius then a sigma, so WidthX acts as the radius
            // and WidthY as the sigma.
            flow.AdaptiveBlur(kWidthX, kWidthY);

            if (kInvert)
            {
                flow.Negate();
            }

            // Grayscale with alpha off leaves a single gray channel to serialize.
            flow.ColorType = ColorType.Grayscale;
            flow.Alpha(AlphaOption.Off);

            Commit(context, "Output", heightfields[0], new Heightfield(flow.ToByteArray()), mask, IsOutputMasked);

            // The image is disposed only after Commit has received its byte copy.
            flow.Dispose();
            OnNotifyProgress(this, new LayerProgressArgs(100));
            return true;
        }
    }
}
