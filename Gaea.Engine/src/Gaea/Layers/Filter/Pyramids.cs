/*
 * Rotates the first input by Angle and resamples it to a fixed 2048 square. It then applies a
 * diamond bottom-hat morphology sized by Slope and Plateau. It resizes back to the original
 * dimensions and rotates by 360 minus Angle, which undoes the first turn. The result, with its
 * intensity copied into alpha, is committed to "Output".
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;

namespace Gaea.Layers.Filter
{
    [Serializable]
    public class Pyramids : LayerBase
    {
        public Pyramids()
        {
            Name     = "Pyramid";
            NodeType = NodeClass.UltraCoreNode;

            IsPrivate = true;
            IsHidden  = true;
        }

        public override void InitializeLayer()
        {
            var paramList = new ParamList()
            {
                new PDouble("Slope", 0.0f, -10f, 10.0f, false),
                new PDouble("Plateau", 0.0f, -10f, 10.0f, false),
                new PInt("Angle", 0, 0, 360)
            };
            Parameters = paramList;
            base.InitializeLayer();
        }


        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            var heightfield = heightfields[0].Magick;

                var kAngle = Int("Angle");

                var w = heightfield.Width;
                var h = heightfield.Height;

                // Hermite becomes the resampling filter for the distortions and resizes that
                // follow.
                heightfield.FilterType = FilterType.Hermite;

                // A one-element argument array makes ScaleRotateTranslate a pure rotation by that
                // many degrees.
                heightfield.Distort(DistortMethod.ScaleRotateTranslate, new double[] {kAngle});
                // The fixed working size makes kernel sizes independent of the input resolution.
                heightfield.AdaptiveResize(2048, 2048);

                // Each value covers half the 2048 grid; Slope 0.5 gives (int)(0.5*2048/2) = 512,
                // and negatives truncate toward zero.
                var pyramid_x = (int) (Float("Slope") * 2048f / 2f);
                var pyramid_y = (int) (Float("Plateau") * 2048f / 2f);

                // In ImageMagick kernel syntax the diamond arguments are radius then scale, so
                // Slope sets the radius and Plateau the scale.
                heightfield.Morphology(MorphologyMethod.DiamondBottomHat, string.Format("diamond:{0},{1}", pyramid_x, pyramid_y));

                heightfield.AdaptiveResize(w, h);
                // Rotating by 360 minus Angle equals rotating by minus Angle; for example, 30
                // degrees is undone by 330.
                heightfield.Distort(DistortMethod.ScaleRotateTranslate, new double[] {360 - kAngle});

                heightfield.ColorType = ColorType.TrueColor;

                heightfield.ColorType = ColorType.AlphaColor;
                // AlphaOption.Copy writes the image's intensity into its alpha channel.
                heightfield.Alpha(AlphaOption.Copy);

                Commit(context, "Output", heightfields[0], new Heightfield(heightfield.ToByteArray()), mask, IsOutputMasked);
                heightfield.Dispose();
                OnNotifyProgress(this, new LayerProgressArgs(100));
                return true;
            }

        }
    }
