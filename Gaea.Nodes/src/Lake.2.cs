/*
 * Defines a lake node that either runs a full lake simulation or draws a single lake from a chosen
 * point, then commits a main output and several water maps. Build picks the path by Type: Complex
 * passes both input maps and the formation parameters to Waters.Lakes, while any other type
 * converts X and Y to pixel coordinates and hands them to LakeDrawing. The gizmo methods map
 * between X and Y in the range -1 to 1 and a 1024-unit gizmo space, and the 2D scale handle drives
 * WaterLevel. GetCustomColorMap builds the preview from maps stored in MapStore under this node's
 * Id, so it depends on those maps existing for this node.
 */
using System;
using System.Linq;
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Nodes.Core;
using DalsaTec.Gaea.Nodes.Tasks;

namespace DalsaTec.Gaea.Nodes;

[Name("Lake")]
[Family("Water")]
[Toolbox(NodeCategory.Fluvial)]
[Classification(Classification.Render)]
[CustomColorization]
[Gizmo(GizmoType.TwoD)]
[Accumulator(AccummulationType.None)]
public class Lake : Node
{
    LakeType type;
    float x;
    float y;
    float waterLevel;
    float precipitation;
    float smallLakes;
    bool floodControl;
    float waterFloor;
    float shoreSize;
    float altitudeBias;
    float sizeBias;
    Color darkBlue;
    Color lightBlue;

    public Lake()
    {
        this.WaterLevel    = 1f;
        this.Precipitation = 80;
        this.FloodControl  = true;
        this.ShoreSize     = 0.75f;
        this.AltitudeBias  = 0.5f;
        this.darkBlue      = new Color(0.22745098f, 0.247058824f, 0.282352954f);
        this.lightBlue     = new Color(0.917647064f, 0.9490196f, 0.882352948f);
        this.Name          = "Lake";
        this.Ports.Add(new Port("In", PortType.In));
        this.Ports.Add(new Port("Precipitation", PortType.In));
        this.Ports.Add(new Port("Out", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Visualization", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Water", PortType.Out){ RenderIntent = RenderIntent.ColorMap});
        this.Ports.Add(new Port("Floor", PortType.Out){ RenderIntent = RenderIntent.Color});
    }

    /// <summary>
    /// Only Complex is tested anywhere; every other value takes the point-drawing path in Build and
    /// the simpler preview in GetCustomColorMap.
    /// </summary>
    [Parameter(Parameters.Dropdown, LakeType.Simple, 0, 1)]
    [Group("Lake Formation", GroupType.NoLabel)]
    public LakeType Type { get => this.type; set => this.type = value; }

    [Parameter(0f, -1f, 1f)]
    public float X { get => this.x; set => this.x = value; }

    [Parameter(0f, -1f, 1f)]
    public float Y { get => this.y; set => this.y = value; }

    [Curve(4f)]
    [Parameter(0.01f, 0, 1)]
    public float WaterLevel { get => this.waterLevel; set => this.waterLevel = value; }

    [Parameter(10f, 0, 300f)]
    public float Precipitation { get => this.precipitation; set => this.precipitation = value; }

    [Parameter(0f, 0, 1)]
    public float SmallLakes { get => this.smallLakes; set => this.smallLakes = value; }

    [Parameter(false, 0, 1)]
    public bool FloodControl { get => this.floodControl; set => this.floodControl = value; }

    [Parameter(0f, 0, 1)]
    public float WaterFloor { get => this.waterFloor; set => this.waterFloor = value; }

    [Separator]
    [Parameter(0.25f, 0, 1)]
    public float ShoreSize { get => this.shoreSize; set => this.shoreSize = value; }

    [Parameter(0.5f, 0, 1)]
    public float AltitudeBias { get => this.altitudeBias; set => this.altitudeBias = value; }

    [Parameter(0f, 0, 1)]
    public float SizeBias { get => this.sizeBias; set => this.sizeBias = value; }

    internal override void GizmoHit(Vector3 hit)
    {
        // Maps a gizmo hit in 0..1024 to -1..1 and flips Y; a hit at (768, 256) gives X = 0.5 and
        // Y = (1024 - 256 - 512) / 512 = 0.5.
        this.X = (hit.X - 512) / 512;
        this.Y = (1024 - hit.Y - 512) / 512;
    }

    internal override void Gizmo2DHit(Vector3 hit, float rotate = 0, float scale = 1f)
    {
        // Unlike GizmoHit, Y is not flipped here, matching Gizmo2DPosition; a hit at (256, 768)
        // gives X = -0.5 and Y = 0.5.
        this.X          = (hit.X - 512) / 512;
        this.Y          = (hit.Y - 512) / 512;
        // The scale is stored as is, so a scale of 0.4 sets WaterLevel to 0.4.
        this.WaterLevel = scale;
    }

    internal override Vector3 GetGizmoPosition()
    {
        // Inverse of GizmoHit: X = 0.5 and Y = 0.5 give (768, 1024 - 768) = (768, 256).
        return new Vector3(this.X * 512f + 512f, 1024f - (this.Y * 512f + 512f), 0f);
    }

    internal override Vector3 Gizmo2DPosition()
    {
        return new Vector3(this.X * 512f + 512f, this.Y * 512f + 512f, 0f);
    }

    internal override Vector2 GizmoRotateScale()
    {
        // The scale handle reports WaterLevel, the parameter a 2D hit writes scale into.
        return new Vector2(0f, this.WaterLevel);
    }

    internal override Map GetCustomColorMap()
    {
        // The provider is optional; when it is unset or returns null, mask is null and each branch
        // below falls back to its own base color map.
        var mask = StyleShared.CustomColorizationProvider?.Invoke(this.In.TempMap());
        if (this.Type == LakeType.Complex)
        {
            var height = MapStore.TryGetMap(this.Id, GlobalKeys.HeightMap).Data;
            // A height map with every value below 0.001 yields a flat map instead of water colors.
            if (height.Data.All(x => x < 0.001f))
            {
                return Flatten.Create(true, true);
            }

            var downhill    = MapStore.TryGetMap(this.Id, GlobalKeys.Downhill).Data.Copy();
            var fullMap = mask;
            if (fullMap == null)
            {
                // Without a mask, the base layer is the stored full accumulation map colored
                // through a three-entry Cluter table.
                var accumulation       = MapStore.TryGetMap(this.Id, GlobalKeys.FullAccumulation).Data;
                var accumulationColors = new Color[] { new Color(0f), new Color(0.94901960784f, 0.23529411765f, 0.4862745098f), default };
                fullMap = Cluter.Apply(accumulation, accumulationColors);
            }

            // Downhill values are colored through this table, whose first entry is light blue,
            // fifth is default and the rest dark blue; a WaveShine pattern at the downhill map's
            // resolution is then added on top.
            var cluterParams2 = new Color[] { this.lightBlue, this.darkBlue, this.darkBlue, this.darkBlue, default, this.darkBlue, this.darkBlue, this.darkBlue };
            var        distanceCloser    = Cluter.Apply(downhill, cluterParams2);
            distanceCloser += Noises.WaveShine(downhill.Resolution.X, 0, 5, 0, 5, 0.15f, 0.5f, 0f, 0.37f,
                0.37f, 5, 0.3f, 0.500238f, 5, 0.96f, 0.3f);

            return ColorBlend.Combine(fullMap, distanceCloser, height);
        }
        else
        {
            var height = MapStore.TryGetMap(this.Id, GlobalKeys.HeightMap).Data;               // from HeightMap is heightmap
            var downhill = MapStore.TryGetMap(this.Id, GlobalKeys.Downhill).Data.Copy();
            // Unlike the Complex branch, downhill is raised to the fifth power first, which pushes
            // values below 1 toward 0; for example 0.5 becomes about 0.031.
            downhill = downhill.Power(5);
            // Without a mask the base is a flat map rather than accumulation colors.
            var fullMap       = mask ?? Flatten.Create(true, true);
            var cluterParams2 = new Color[] { this.lightBlue, this.darkBlue, this.darkBlue, this.darkBlue, default, this.darkBlue, this.darkBlue, this.darkBlue };
            var        distanceCloser    = Cluter.Apply(downhill, cluterParams2);
            distanceCloser += Noises.WaveShine(downhill.Resolution.X, 0, 5, 0, 5, 0.15f, 0.5f, 0f, 0.37f,
                0.37f, 5, 0.3f, 0.500238f, 5, 0.96f, 0.3f);

            return ColorBlend.Combine(fullMap, distanceCloser, height);
        }
    }

    internal override void Build()
    {
        this.RenderAsMask();
        if (this.Type == LakeType.Complex)
        {
            // The second input port, Precipitation, supplies the extra map, while the
            // Precipitation parameter is passed separately as a number.
            var output =
                Waters.Lakes(this.In.TempMap(), this.Ins[1].TempMap(), 
                    this.Precipitation, this.SmallLakes, this.FloodControl, this.WaterFloor, this.ShoreSize, this.AltitudeBias, this.SizeBias);
            // The first result is the node's main output; depth is the clamped difference between
            // results 3 and 5, and result 5 is also committed as the water level.
            this.Commit(output[0], true, true);
            this.Commit(GlobalKeys.WaterMap, output[1]);
            this.Commit(GlobalKeys.WaterDepth, (output[3] - output[5]).Clamp());
            this.Commit(GlobalKeys.WaterFloor, output[2]);
            this.Commit(GlobalKeys.WaterLevel, output[5], RenderIntent.Color);
        }
        else
        {
            this.RenderAsMask();
            // Converts X in -1..1 to a pixel column: with X = 0.5 and a width of 1024, 0.75 * 1023
            // truncates to 767; X = -1 gives 0 and X = 1 gives 1023. Y is converted the same way,
            // without flipping.
            var resX = (int)((this.X * 0.5f + 0.5f) * (this.context.Resolution.X - 1));
            var resY = (int)((this.Y * 0.5f + 0.5f) * (this.context.Resolution.Y - 1));
            // LakeDrawing.Draw fills this four-map tuple through ref, and it is unpacked in the
            // order output, water, level, localized elevation.
            var outputs = default((Map, Map, Map, Map));
            LakeDrawing.Draw(new LakeDrawing.DrawLakeComplexTask
            {
                Resolution = this.context.Resolution, 
                X = resX,
                Y = resY,
                WaterLevelCurve = this.WaterLevel,
                DrawAsMask = true
            }, this.In.TempMap(), ref outputs);
            var (outMap, waterMap, waterLevel, localizedElevation) = outputs;
            this.Commit(outMap, true, true);
            this.Commit(GlobalKeys.WaterMap, waterMap);
            // This path produces no depth result, so WaterDepth receives a cleared map instead.
            this.Commit(GlobalKeys.WaterDepth, Flatten.Clear(true));
            this.Commit(GlobalKeys.WaterFloor, localizedElevation);
            this.Commit(GlobalKeys.WaterLevel, waterLevel, RenderIntent.Color);
        }
    }
}
