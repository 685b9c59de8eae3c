/*
 * Declares a primitive node whose DC lists its parameters and adds a Modulation input after
 * Ports.U. Its YC passes the optional Modulation data, Scale, Uniformity, Wind Direction and Seed
 * to A.XKE.C. It then runs the result through A.TNE.E, an A.UUE pass, an in-place A.XXE.U and a
 * second A.UUE pass.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Layers.Primitives;

[Serializable]
public class Sand : LayerBase
{
    public Sand()
    {
        Name = "Sand";
        NodeType = NodeClass.Primitive;
        IsFast = true;
        IsCancellable = true;
        PerceptualSpeed = 1;
        Variant = 1;
    }

    /// <summary>
    /// Init
    /// </summary>
    public override void DC()
    {
        Parameters =
        [
            new PTitle("Sand"),
            new PDouble("Scale", 0.25, 0, 1),
            new PDouble("Uniformity", 0.75, 0, 1),
            new PInt("Wind Direction", 0, 0, 360),
            new PDouble("Height", 0.25, 0.1f, 1),
            new PBoolean("Fast Mode", false),
          

            new PTitle("Shape"),
            new PInt("Softness", 10, 1, 50),
            new PInt("Sharpness", 5, 1, 50),

            A.EZA.O("Seed"),

            
        ];

        Ports.U();
        Ports.Add(new Port("Modulation", 1, PortType.In));

        base.DC();
    }

    /// <summary>
    /// Run
    /// </summary>
    public override bool YC(A.FZA context, ref Heightfield[] inputs, ref Heightfield? output)
    {
        var width = context.Size.X;
        // With no Modulation input, mod is null, and moduleResult stays null when it reaches
        // A.XKE.C.
        var mod = A.ZMA.C(inputs, "Modulation");
        var moduleResult = mod == null ? null : A.QPE.MC(mod.Data);
        // Wind Direction in degrees becomes negated radians: 90 gives -0.25 * 2π ≈ -1.571.
        var sand = A.XKE.C(width, A.EZA.D(GM("Scale"), 0.0001f, 0.05f), A.EZA.D(A.EZA.U(GM("Uniformity")), 0.1f, 0.75f), 0.99f, -YM("Wind Direction") / 360f * 2 * 3.1415927f, YM("Seed"), moduleResult);
        sand = A.TNE.E(sand, 0, GM("Height") * 0.08f);
        // The third argument is width * 0.00025 with a floor of 1, so it stays 1 below width 4000.
        // Softness is raised by 10, so the default 10 gives 20.
        sand = new A.UUE().U(sand, width, System.Math.Max(1, 0.05f * (0.005f * width)), YM("Softness") + 10);

        A.XXE.U(ref sand, YM("Sharpness"), 1, 0.1f, false, QM("Fast Mode"));
       
        // Here the factor is width * 0.000125, so the floor of 1 holds up to width 8000.
        sand = new A.UUE().U(sand, width, System.Math.Max(1, 0.025f * (0.005f * width)), 4);

        RM(context, "Output", null, new Heightfield(sand), output);
        return true;
    }
}
