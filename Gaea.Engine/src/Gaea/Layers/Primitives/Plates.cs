/*
 * Builds a plates-like heightfield. A spheroid noise field becomes a 1024×1024 grayscale image and
 * is optionally rotated by a seeded angle. It then goes through a Distance morphology shaped by
 * Steepness and Inverse and is resized to the target. A cellular noise image displaces it, the
 * rotation is reversed, and the result is written to the output. The parameter names declared in
 * DC are read back by string in YC, so renaming one requires changing both places.
 */
namespace Gaea.Layers.Primitives;

using Gaea.Engine.Core;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;

using ImageMagick;

using Routines;

using System;

/// <summary>
/// Provides the definition of a Plates layer.
/// </summary>
[Serializable]
public class Plates : LayerBase
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="Plates"/> class.
    /// </summary>
    public Plates()
    {
        Name = "Plates";

        NodeType = Engine.Core.Node.NodeClass.Primitive;
        // Cancellation is honoured in YC by checking for a pending request before the image work
        // starts.
        IsCancellable = true;

        PerceptualSpeed = 2;

        Variant = 1;
    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Initializes the parameters and ports.
    /// </summary>
    public override void DC()
    {
        // Collision is limited to 0.01–0.25, so the displacement offset in YC stays between 1% and
        // 25% of the target width.
        Parameters = [
                new PDouble(@"Scale", 0.3, 0, 1) {
                    Brush = SliderColors.green1.EC() },
                new PDouble(@"Steepness", 0.6, 0, 1) {
                    Brush = SliderColors.teal1.EC() },
                new PDouble(@"Collision", 0.035, 0.01, 0.25) {
                    Brush = SliderColors.blue1.EC() },
                new PBoolean(@"Slant", false),
                new PBoolean(@"Inverse", false),
                EZA.O("Seed", 0),
        ];

        Ports.U(true);
        base.DC();
    }

    /// <summary>
    /// Executes the layer.
    /// </summary>
    /// <param name="rect">Rectangle specifying the area of the terrain to process.</param>
    /// <param name="sources">An array of heightfields representing the input data.</param>
    /// <param name="target">The heightfield where the result of execution is stored.</param>
    /// <returns>True if the execution is successful, otherwise false.</returns>
    public override bool YC(Int2 rect, ref Cache.Heightfield[] sources, ref Cache.Heightfield target)
    {
        var spheroid = Routines.XKE.W(rect.Size,
                                      FKE.Spheroid,
                                      GM("Scale"),
                                      2,
                                      2,
                                      0.05f,
                                      0.5f,
                                      12,
                                      YM("Seed"),
                                      0,
                                      0,
                                      1.0f,
                                      1.0f);

        // Collision 0.035 on a 1024-wide target gives 35.84, which truncates to a 35-pixel
        // displacement.
        var offset = (int)(GM("Collision") * rect.Size.X);
        // Steepness 0.6 gives 0.6 × 1024 / 2 = 307.2, which truncates to a kernel weight of 307.
        var height = (int)(GM("Steepness") * 1024 / 2);

        // Returning false here skips all of the image work when cancellation is pending.
        if (JAA.CancellationPending)
        {
            return false;
        }

        var magickImage = spheroid.CS();
        // Mirror virtual pixels make edge operations sample reflected content. The Point filter
        // resizes by nearest neighbour, so cell edges stay hard.
        magickImage.VirtualPixelMethod = VirtualPixelMethod.Mirror;
        magickImage.FilterType         = FilterType.Point;
        magickImage.Resize(1024, 1024);
        magickImage.Alpha(AlphaOption.Off);
        magickImage.ColorType  = ColorType.Grayscale;
        magickImage.ColorSpace = ColorSpace.LinearGray;

        var menger        = new System.Random(YM("Seed"));
        // Next(10, 45) yields 10 to 44 inclusive. Because it is seeded, the same Seed always gives
        // the same angle.
        var randomRoation = menger.Next(10, 45);

        if (QM("Slant", false))
        {
            Routines.TVE.XC(ref magickImage, (float)randomRoation, EFE.CFE.Standard);
        }

        // The kernel is 3 wide and 1 tall. Inverse swaps which side carries the Steepness-derived
        // weight.
        magickImage.Morphology(MorphologyMethod.Distance
                             , QM("Inverse", false) ? $"3x1:{height},0,{51}" : $"3x1:{51},0,{height}");

        // Resizing changes the channel state, so alpha, grayscale and linear gray are set again
        // afterwards.
        magickImage.AdaptiveResize(rect.Size.X, rect.Size.Y);
        magickImage.Alpha(AlphaOption.Off);
        magickImage.ColorType  = ColorType.Grayscale;
        magickImage.ColorSpace = ColorSpace.LinearGray;

        // Seed + 50 keeps this cellular field from matching the spheroid noise.
        var offsetTexture = Routines.XKE.W(rect.Size,
                                           FKE.Cellular,
                                           GM("Scale") * 0.73f,
                                           12,
                                           0,
                                           0f,
                                           0f,
                                           0,
                                           YM("Seed") + 50,
                                           0,
                                           0,
                                           1.0f,
                                           1.0f);

        var      offsetImage = offsetTexture.CS();
        offsetImage.ColorType = ColorType.Grayscale;
        offsetImage.Alpha(AlphaOption.Off);
        offsetImage.VirtualPixelMethod = VirtualPixelMethod.Mirror;

        // The displacement image's gray values shift the pixels by up to the offset on both axes.
        magickImage.Composite(offsetImage, CompositeOperator.Displace, $"{offset}x{offset}");

        if (QM("Slant", false))
        {
            // The negated angle reverses the earlier rotation, so the plates come back to the
            // input orientation.
            Routines.TVE.XC(ref magickImage, -(float)randomRoation, EFE.CFE.Standard);
        }

        magickImage.ColorType = ColorType.Grayscale;
        magickImage.Alpha(AlphaOption.Off);

        RM(rect, "Output", null, new(magickImage.MS()), target, true);

        // Both images are disposed only after the output call has been made.
        magickImage.Dispose();
        offsetImage.Dispose();

        return true;
    }

    #endregion Methods
}
