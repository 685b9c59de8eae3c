/*
 * Reshapes a height or color map through a fixed chain of optional edits and commits the result as
 * the node's output. Build starts from a copy of the input and applies Invert, Autolevel and Clip
 * to the whole map. It then branches. A height map runs through Equalize, Clamp, Power, Shaper,
 * Strong, Multiply and Drop directly. A color map is split into R, G and B height maps, each of
 * which takes the same chain except Drop; it is then rebuilt and given HSL and Brightness/Contrast
 * edits. UpdateUI hides the color-only controls unless the connected map is color.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;
using System.ComponentModel;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[Name("Adjust")]
[Family("Adjust")]
[Keywords("hsl brightness contrast invert clip clamp equalize autolevel drop")]
[ShortCode("fx")]
[Toolbox(NodeCategory.Height)]
[Classification(Classification.Utilities)]
public class Adjust : Node
{
    public Adjust()
    {
        Name = "Adjust";
    }

    [Group("Modifications", isCollapsed: true), Parameter(1f, 0.001f, 10f)]
    public float Multiply { get; set; } = 1f;

    [Parameter(0f, -1f, 1f)]
    public float Shaper { get; set; } = 0f;

    [Parameter(1f, 0f, 10f)]
    public float Power { get; set; } = 1f;

    /// <summary>
    /// X and Y bound a range inside 0..1, and Build acts on it only when it is narrowed: (0.2, 1)
    /// triggers because X &gt; 0, while the default (0, 1) is skipped.
    /// </summary>
    [Parameter(0f, 1f, 0f, 1f)]
    public Float2 Clamp { get; set; } = new Float2(0f, 1f);

    [Parameter(0f, 1f, 0f, 1f)]
    public Float2 Clip { get; set; } = new Float2(0f, 1f);

    [Group("Switches", isCollapsed: true), Parameter()]
    public bool Drop { get; set; } = false;

    [Parameter()]
    public bool Autolevel { get; set; } = false;

    [Parameter()]
    public bool Equalize { get; set; } = false;

    [Parameter()]
    public bool Strong { get; set; } = false;

    [Parameter()]
    public bool Invert { get; set; } = false;

    [Group("Color", isCollapsed: true), Parameter(), Description("Connect a color map to get more options.")]
    public byte Information { get; set; } = 0;

    [Parameter(0f, -1f, 1f)]
    public float Hue { get; set; } = 0f;

    [Parameter(0f, -1f, 1f)]
    public float Saturation { get; set; } = 0f;

    [Parameter(0f, -1f, 1f)]
    public float Lightness { get; set; } = 0f;

    [Parameter(0f, -1f, 1f), Separator]
    public float Brightness { get; set; } = 0f;

    [Parameter(0f, -1f, 1f)]
    public float Contrast { get; set; } = 0f;

    /// <summary>
    /// With no input map, isColor is false, so only the height-map controls are shown. Contrast
    /// shows only for color maps, as do the HSL and Brightness controls.
    /// </summary>
    internal override void UpdateUI()
    {
        var isColor = In?.Map?.IsColor() ?? false;

        VisibilityTable[nameof(Hue)] = isColor;
        VisibilityTable[nameof(Saturation)] = isColor;
        VisibilityTable[nameof(Lightness)] = isColor;
        VisibilityTable[nameof(Information)] = isColor;
        VisibilityTable["Brightness"] = isColor;
        VisibilityTable["Contrast"] = isColor;
    }

    internal override void Build()
    {
        // Works on the result of Copy rather than on In.Map, because later Process calls change
        // the map in place.
        var map = In.Map.Copy();
        // Keeps every port's render intent in line with the incoming map, so the output is flagged
        // the same way as the input.
        if (Out.RenderIntent != map.Info.RenderIntent)
            Ports.ForEach(x => x.RenderIntent = map.Info.RenderIntent);

        NearestHeightfield = 0;

        // Invert, Autolevel and Clip run before the color check, so on a color map they act on all
        // channels at once.
        if (Invert) map = map.Invert();

        if (Autolevel) map = map.Autolevel();

        if (Clip.X > 0 || Clip.Y < 1) map = map.Clip(Clip.X, Clip.Y);

        if (map.IsColor())
        {
            Map[] items;
            if (!map.IsColor())
                items = [map];
            else
                items = [map.R.AsHeightMap(), map.G.AsHeightMap(), map.B.AsHeightMap()];

            for (var i = 0; i < items.Length; i++)
            {
                if (Equalize) items[i] = items[i].Copy().Equalize(256);

                if (Clamp.X > 0 || Clamp.Y < 1) items[i] = items[i].Equalize(Clamp.X, Clamp.Y);

                // Raises each sample to Power in place; 1 is skipped since x^1 is x, and at Power
                // 2 a sample of 0.5 becomes 0.25.
                if (Power != 1) items[i].Process(x => MathV.Pow(x, new Vector<float>(Power)));

                if (Shaper != 0) items[i] = items[i].Shape(Shaper);

                if (Strong) items[i] = items[i].Autolevel().Shape(1.0f);

                if (Multiply != 0) items[i].Process(x => x * Multiply);
            }

            // Rebuilds the color map from the three edited channels, and the channel maps are
            // disposed once the new map exists.
            map = new Map(items);
            items.DisposeAll();

            RenderAsColor(true);

            // HSL runs after recombination, so it sees the per-channel edits.
            if (Hue != 0 || Saturation != 0 || Lightness != 0)
                map = ColorCore.HSL(map, Hue, Saturation, Lightness);

            if (Brightness != 0 || Contrast != 0)
            {
                // Equalize returns a new map, so the previous one is held in tempMap and disposed
                // after the swap.
                var tempMap = map;
                map = tempMap.Equalize(Brightness, Contrast, true);
                tempMap.Dispose();
            }
        }
        else
        {
            if (Equalize) map = map.Copy().Equalize(256);

            if (Clamp.X > 0 || Clamp.Y < 1) map = map.Equalize(Clamp.X, Clamp.Y);

            if (Power != 1) map.Process(x => MathV.Pow(x, new Vector<float>(Power)));

            if (Shaper != 0) map = map.Shape(Shaper);

            if (Strong) map = map.Autolevel().Shape(1.0f);

            if (Multiply != 0) map.Process(x => x * Multiply);

            // Drop runs only on the height-map path, as its last step before commit.
            if (Drop) map = map.TypeConvert();
        }

        Commit(map, true, true);
    }
}
