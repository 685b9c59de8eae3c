/*
 * Renders a coloured map from the main input and an optional water input. Both inputs are turned
 * into contour lines. The water is thresholded into a mask whose outline becomes the shoreline,
 * and a grid can be clipped to land or water. The line art is summed, normalised and inverted,
 * then screen-blended over a colour lookup of the chosen land gradient, with water colours
 * composited through the water mask. A Colorize node on a gradient port replaces the built-in
 * palette, and Erode runs a colour-transport simulation guided by the hillshade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Nodes.V3;

namespace DalsaTec.Gaea.Nodes;

[Name("Cartography")]
[Family("Render")]
[Toolbox(NodeCategory.CartographyPro)]
[Classification(Classification.Filter)]
[ShortCode("crt")]
public class Cartography : Node
{
    /// <summary>
    /// Shared by the land and water contour calls, so one value controls both.
    /// </summary>
    private float accuracy = .3f;
    private MapGradientStyle gradientStyle;
    private bool equalizeGradient = true;
    private bool reverse;
    private bool erode;
    private CartographyLandPalette landPalette = CartographyLandPalette.Minimal;
    private int landContours = 5;
    /// <summary>
    /// Y is passed to the contour call as the main-line intensity and X as the sub-line intensity.
    /// </summary>
    private Float2 landContourIntensity = new Float2(.4f, 1);
    private float landBias;
    private CartographyWaterPalette waterPalette;
    private int waterContours = 6;
    private Float2 waterContourIntensity = new Float2(.25f, 1);
    private float waterBias;
    /// <summary>
    /// Raises the water threshold from .01 up to .11 as it goes from 0 to 1.
    /// </summary>
    private float trim;
    private int gridCount = 20;
    private Float2 gridIntensity = new Float2(.5f, 1);
    private MapGridStyle gridStyle = MapGridStyle.OverWater;
    private int boundaryThickness = 2;
    private int contourThickness = 1;
    private int gridThickness = 1;

    public Cartography()
    {
        Name = "Cartography";
        Ports.Add(new Port("Water", PortType.Surface));
        Ports.Add(new Port("Land Gradient", PortType.Surface));
        Ports.Add(new Port("Water Gradient", PortType.Surface));
        Ports.AddRange(new[]
        {
            new Port("Output", PortType.Mask),
            new Port("Mask", PortType.Mask),
            new Port("Contours", PortType.Mask),
            new Port("Grid", PortType.Mask),
        });
    }

    [Group("Map Style")]
    [Parameter(.3F, 0, 1)]
    public float Accuracy
    {
        get => accuracy;
        set => accuracy = value;
    }

    [Parameter(Parameters.Buttons, MapGradientStyle.Smooth, 0, 1)]
    public MapGradientStyle GradientStyle
    {
        get => gradientStyle;
        set => gradientStyle = value;
    }

    [Parameter(true, 0, 1)]
    public bool EqualizeGradient { get => equalizeGradient; set => equalizeGradient = value; }

    [Parameter(false, 0, 1)]
    public bool Reverse { get => reverse; set => reverse = value; }

    [Parameter(false, 0, 1)]
    public bool Erode { get => erode; set => erode = value; }

    [Group("Land")]
    [Parameter(Parameters.Dropdown, CartographyLandPalette.Minimal, 0, 1)]
    public CartographyLandPalette LandPalette
    {
        get => landPalette;
        set => landPalette = value;
    }

    [Parameter(5, 3, 50)]
    public int LandContours { get => landContours; set => landContours = value; }

    [Parameter(.4F, 1, 0, 1)]
    public Float2 LandContourIntenstity
    {
        get => landContourIntensity;
        set => landContourIntensity = value;
    }

    [Parameter(0F, -1, 1)]
    public float LandBias
    {
        get => landBias;
        set => landBias = value;
    }

    [Separator]
    [Parameter(Parameters.Dropdown, CartographyWaterPalette.Classic, 0, 1)]
    public CartographyWaterPalette WaterPalette
    {
        get => waterPalette;
        set => waterPalette = value;
    }

    [Parameter(5, 3, 50)]
    public int WaterContours { get => waterContours; set => waterContours = value; }

    [Parameter(.4F, 1, 0, 1)]
    public Float2 WaterContourIntenstity
    {
        get => waterContourIntensity;
        set => waterContourIntensity = value;
    }

    [Parameter(0F, -1, 1)]
    public float WaterBias
    {
        get => waterBias;
        set => waterBias = value;
    }

    [Parameter(0F, 0, 1)]
    public float Trim
    {
        get => trim;
        set => trim = value;
    }

    [Group("Line Art")]
    [Parameter(20, 4, 100)]
    public int GridCount
    {
        get => gridCount;
        set => gridCount = value;
    }

    [Parameter(.5F, 1, 0, 1)]
    public Float2 GridIntenstity
    {
        get => gridIntensity;
        set => gridIntensity = value;
    }

    [Parameter(Parameters.Dropdown, MapGridStyle.OverWater, 0, 1)]
    public MapGridStyle GridStyle
    {
        get => gridStyle;
        set => gridStyle = value;
    }

    [Parameter(2, 1, 10)]
    public int BoundaryThickness { get => boundaryThickness; set => boundaryThickness = value; }

    [Parameter(1, 1, 10)]
    public int ContourThickness { get => contourThickness; set => contourThickness = value; }

    [Parameter(1, 1, 10)]
    public int GridThickness { get => gridThickness; set => gridThickness = value; }

    internal override void Build()
    {
        // Every water-related step below depends on whether the second input is connected.
        var doWater = Ins[1].IsConnected;
        // Kept unmodified because it is both the Smooth gradient source and the flow input for the
        // erosion simulation.
        var hillshade = In.Map.Copy().Sanitize();
        RenderAsMask(false);

        Map water = null;
        // These default to empty maps so the sum that builds the line art still works when there
        // is no water.
        var l1 = MapUtility.Empty(true);
        Map waterMask = null;
        Map landMask = null;
        var impact = MapUtility.Empty(true);
        Map map = null;
        // Subdivision is fixed at 5 here. The three results are the land lines, the large contours
        // and all contours, used later as gradient sources.
        var (land, largeContours, allContours) = Cartographer.Contours(hillshade, LandContours, 5, Accuracy, LandContourIntenstity.Y, LandContourIntenstity.X, ContourThickness);
        if (doWater)
        {
            water = Ins[1].Map?.Copy().Sanitize();
            l1 = Cartographer.Contours(water, WaterContours, 5, Accuracy, WaterContourIntenstity.Y, WaterContourIntenstity.X, ContourThickness).Item1;
            // For example, Trim .5 gives a threshold of .01 + .05 = .06.
            waterMask = water.Threshold(.01f + Trim * .1f);
            // The shoreline reuses the land main-line intensity rather than a separate setting.
            impact = Cartographer.Outline(waterMask, LandContourIntenstity.Y, BoundaryThickness);
            // Inverted from a copy so waterMask stays intact for clipping the grid and for the
            // final combine.
            landMask = waterMask.Copy().Invert();
            // Multiplying by the land mask removes land contours that lie under water.
            land *= landMask;
            largeContours *= landMask;
            allContours *= landMask;
        }

        Map grid;
        // The grid stays empty for None, and also for OverWater when there is no water to clip it
        // to.
        if (GridStyle == MapGridStyle.None || (GridStyle == MapGridStyle.OverWater && !doWater))
            grid = MapUtility.Empty(true);
        else
        {
            grid = Cartographer.Grid(land.Resolution, GridCount, GridIntenstity.Y, GridIntenstity.X, GridThickness);
            switch (GridStyle)
            {
                // OverWater keeps grid lines only on water, and BehindWater keeps them only on
                // land. Every other style, and any style without water, keeps the full grid.
                case MapGridStyle.OverWater when doWater:
                    grid *= waterMask;
                    break;
                case MapGridStyle.BehindWater when doWater:
                    grid *= landMask;
                    break;
            }
        }

        // The summed line maps can exceed 1, so Remap brings them back to 0..1 before Invert.
        var final = (land + l1 + impact + grid).Remap(0, 1).Invert();

        Commit("Contours", final);
        Commit("Grid", grid);
        Commit("Land", land);
        Commit("Water", l1);

        // Picks which map drives the land colours. An unlisted style throws.
        var gradient = GradientStyle switch
        {
            MapGradientStyle.Smooth => hillshade,
            MapGradientStyle.LargeContours => largeContours,
            MapGradientStyle.AllContours => allContours,
            _ => throw new ArgumentOutOfRangeException()
        };

        // Without equalisation, the gradient's measured minimum and range are passed to Blend
        // together with the raw input's, so colours follow the input's own levels.
        if (!EqualizeGradient)
        {
            In.Map.GetImageMinimumAndRange(out var inMin, out var inRange);
            gradient.GetImageMinimumAndRange(out var gradMin, out var gradRange);

            if (ReferenceEquals(gradient, hillshade))
                gradient = hillshade.Copy();
            gradient.Blend(gradMin, gradRange, inMin, inRange);
        }

        // Brightness is applied to a copy because gradient may be the same object as hillshade,
        // which the erosion step still reads.
        if (LandBias != 0)
        {
            var source = gradient;
            gradient = gradient.Copy().Brightness(LandBias);
            if (!ReferenceEquals(source, hillshade))
                source.Dispose();
        }

        // A gradient from a Colorize node overrides the palette, and Reverse then has no effect.
        var gradData = GetGradientData(Ins[2]);
        // The enum value is used as an index, so the enum order must match the order of
        // LandPalettes.
        var pal = Cartographer.LandPalettes[(int)LandPalette];
        Map gradientMap = gradData == null ? ColorCore.Clut(gradient, Reverse ? Enumerable.Reverse(pal).ToArray() : pal) : ColorCore.Clut(gradient, gradData);
        if (Erode)
        {
            // The fixed seed makes the simulation give the same result on every build.
            var param = new ColorTransport.Parameters
            {
                Resolution = context.Resolution,
                TransportDistance = .5f,
                SedimentDensity = 1, Blend = 1, FlowVolume = .0f, ColorHold = .5f,
                LaminarFlow = false, Seed = 51
            };
            (Map output, Map, Map, Map) input = (hillshade, gradientMap, null, null);
            Map o = null;
            // The simulation writes its result into o. A copy is kept as the new gradient map.
            ColorTransport.Simulation(param, ref input, ref o);
            gradientMap.Dispose();
            gradientMap = o.Copy();
            o.Dispose();
        }

        if (doWater)
        {
            if (WaterBias != 0)
            {
                var source = water;
                water = water.Copy().Brightness(WaterBias);
                source.Dispose();
            }

            var waterGradData = GetGradientData(Ins[3]);
            // Same lookup as for land, but the water palette is never reversed.
            map = waterGradData == null ? ColorCore.Clut(water, Cartographer.WaterPalettes[(int)WaterPalette]) : ColorCore.Clut(water, waterGradData);
            if (Erode)
            {
                // Uses half the sediment density and blend of the land pass, so water colours are
                // smeared more lightly.
                var param = new ColorTransport.Parameters
                {
                    Resolution = context.Resolution,
                    TransportDistance = .5f,
                    SedimentDensity = .5f, Blend = .5f, FlowVolume = .0f, ColorHold = .5f,
                    LaminarFlow = false, Seed = 51
                };
                (Map output, Map, Map, Map) input = (hillshade, map, null, null);
                Map o = null;
                ColorTransport.Simulation(param, ref input, ref o);
                map.Dispose();
                map = o.Copy();
                o.Dispose();
            }
        }

        // waterMask chooses the water colours where there is water and the land colours elsewhere.
        var result = doWater ? gradientMap.Combine(map, waterMask) : gradientMap;
        result = result.ScreenBlend(final);
        // Only intermediate maps are released. The committed maps and the result stay alive.
        water?.Dispose();
        largeContours?.Dispose();
        allContours?.Dispose();
        waterMask?.Dispose();
        landMask?.Dispose();
        impact?.Dispose();
        map?.Dispose();
        gradientMap?.Dispose();
        gradient.Dispose();
        hillshade.Dispose();
        // The output switches to colour because the combined result is an RGB map, not a mask.
        RenderAsColor(true);
        Commit(result, true, true);
    }

    /// <summary>
    /// Returns null when the port is unconnected or its source is not a Colorize node in ColorMap
    /// or Data mode. Otherwise it returns a new array copied from that node's colour data.
    /// </summary>
    private static Float4[] GetGradientData(Port inPort)
    {
        if (!inPort.IsConnected) return null;
        var node = inPort.Source.Parent;
        switch (node)
        {
            case Colorize c when c.Mode == ColorMode.Gradient:
                return c.GradientData.ToArray();
            case Colorize c when c.Mode == ColorMode.SatMap:
                return c.Data.ToArray();
            default:
                return null;
        }
    }
}
