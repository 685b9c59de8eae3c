/*
 * Displaces a heightfield along three directions. The X, Y and Z direction maps are prepared
 * first: any missing map is filled from a connected one, then all three are optionally equalized
 * or autolevelled. The input is optionally smoothed, and MeshRasterizer.Rasterize draws the
 * displaced surface into one output. The rasterizer mesh built from the input is kept between
 * builds and is rebuilt only when the input thumbprint or a mesh-shaping setting changes.
 */
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Nodes.Core;
using System;
using System.Numerics;

namespace DalsaTec.Gaea.Nodes;

[New(NewNodeType.Modify)]
[Name("TriplanarDisplacement")]
[ShortCode("3pd")]
[Family("Warp")]
[Toolbox(NodeCategory.Height)]
[Classification(Classification.Needs3D)]
[Gizmo(GizmoType.Type2)]
public partial class TriplanarDisplacement : Node
{
    // The rasterizer mesh, kept between builds while the input and parameters stay the same.
    private NativeBindings.MeshPort.MeshHandle mesh;
    private const string PORT_X = "X";
    private const string PORT_Y = "Y";
    private const string PORT_Z = "Z";

    [Group("Displacement")]
    [Parameter(0f,0f,1f), Curve(3)]
    public float Strength { get; set; } = 1f;

    [Separator]
    [Parameter(1f, -1f, 1f)]
    public float XStrength { get; set; } = 1f;

    [Parameter(1f, -1f, 1f)]
    public float YStrength { get; set; } = 1f;

    [Parameter(1f, -1f, 1f)]
    public float ZStrength { get; set; } = 1f;

    [Group("Offsets")]
    [Parameter(-0.4f, -1, 1f)]
    public float Offset { get; set; } = 0f;

    [Separator]
    [Parameter(0.0f, -1, 1)]
    public float XOffset { get; set; } = 0f;

    [Parameter(0.0f, -1, 1)]
    public float YOffset { get; set; } = 0f;

    [Parameter(0.0f, -1, 1)]
    public float ZOffset { get; set; } = 0f;

    [Group("Options")]
    [Parameter(0f, 0f, 1f)]
    public float Horizontal { get; set; } = 0f;

    [Parameter(0f, 0f, 1f)]
    public float SlopeCompensation { get; set; } = 0f;

    [Parameter(
        Parameters.Dropdown,
        ProcessInput.Autolevel,
        0f,
        1f)]
    public ProcessInput Enhance { get; set; } = ProcessInput.Autolevel;

    [Parameter(0f, 0f, 1f)]
    public float SimplifySurface { get; set; } = 0f;

    [Parameter(Parameters.Dropdown, TriplanarDisplacementQuality.High, 0f, 1f)]
    public TriplanarDisplacementQuality Quality { get; set; } = TriplanarDisplacementQuality.High;

    public TriplanarDisplacement()
    {
        Name = "TriplanarDisplacement";
        Ports.Add(new Port("X", PortType.Low));
        Ports.Add(new Port("Y", PortType.Low));
        Ports.Add(new Port("Z", PortType.Low));
    }

    internal override void Build()
    {
        bool highQuality = Quality == TriplanarDisplacementQuality.High;

        Map input = In.GetData()?.Copy();

        var xMap = GetPort(PORT_X)?.GetData()?.Copy();
        var yMap = GetPort(PORT_Y)?.GetData()?.Copy();
        var zMap = GetPort(PORT_Z)?.GetData()?.Copy();

        // The first connected map of X, Y and Z fills any unconnected direction. For example, with
        // only Y connected, all three directions use the Y map, and with none connected the build
        // throws.
        Map shared = xMap ?? yMap ?? zMap;
        if (shared == null || input == null)
            throw ExHelper.RequiredNotConnected("In");

        // fill in defaults
        zMap ??= shared;
        yMap ??= shared;
        xMap ??= shared;

        // Any other Enhance value leaves the three maps unchanged.
        switch (Enhance)
        {
            case ProcessInput.AdaptiveHistogram:
                zMap = zMap.EqualizeAdaptiveHistogram();
                yMap = yMap.EqualizeAdaptiveHistogram();
                xMap = xMap.EqualizeAdaptiveHistogram();
                break;
            case ProcessInput.Autolevel:
                zMap = zMap.Autolevel();
                yMap = yMap.Autolevel();
                xMap = xMap.Autolevel();
                break;
        }

        if (SimplifySurface > 0f)
        {
            // The first filter argument falls as SimplifySurface rises: 0.25 gives 0.5, 0.5 gives
            // 0, and 1 gives -1.
            input = Profiles.Filter(input,
                1f - (SimplifySurface * 2.0f),
                0f,
                0f,
                FilterMode.Whittaker,
                false);
        }

        MeshRasterizer.Parameters pars = new MeshRasterizer.Parameters
        {
            Resolution = context.Resolution,
            InvertX = highQuality,
            ScaleY = Session.Terrain.Height / Session.Terrain.Width,
            Strength = Strength,
            Offset = Offset,
            Horizontal = Horizontal,
            SlopeCompensate = SlopeCompensation,
            XStrength = XStrength,
            YStrength = YStrength,
            ZStrength = ZStrength,
            XOffset = XOffset,
            YOffset = YOffset,
            ZOffset = ZOffset,
        };

        Guid currentGuid = GetPort("In").Thumbprint;

        // Only quality, Enhance and SimplifySurface in whole hundredths enter this key. For
        // example, High quality with SimplifySurface 0.257 gives 3 + 1 + (uint)Enhance + 25.
        // Strength and the offsets go only to Rasterize, so changing them reuses the mesh.
        uint currentParameterHash = ((uint)3 +
                (highQuality ? (uint)1 : (uint)0) +
                (uint)Enhance +
                (uint)(SimplifySurface * 100)
                );

        // mesh will be created once (per input/parameter change) and reused
        if (mesh == null
            || currentGuid != OldGuid
            || currentParameterHash != oldParametersHash)
        {
            mesh?.Dispose();
            // High quality builds the mesh with 17 subdivisions and low quality with 7, both with
            // aoOnly set.
            mesh = highQuality
                ? input.CreateRasterizerMesh(
                    aoOnly: true,
                    subs: 17)
                : input.CreateRasterizerMesh(
                    aoOnly: true,
                    subs: 7);
            OldGuid = currentGuid;
            oldParametersHash = currentParameterHash;
        }

        DalsaTec.Gaea.Engine.SyclFunctions.MeshRasterizer.Rasterize(pars,
            mesh,
            (xMap, yMap, zMap),
            out Map output);

        // Outside Normal mode the mesh is not kept, so the next build creates it again.
        if (Session.Mode != ApplicationMode.Normal)
        {
            mesh?.Dispose();
            mesh = null;
        }

        Commit(output);
    }

    /// <summary>
    /// The live parameter key starts at 3, so storing 0 here makes the next Build see a changed key
    /// and rebuild the mesh.
    /// </summary>
    public override void WhenInvalidated()
    {
        // clear mesh cache
        oldParametersHash = 0;
        OldGuid = Guid.Empty;
    }

    /// <summary>
    /// These hold the "In" port thumbprint and the parameter key from the last mesh build.
    /// </summary>
    private Guid OldGuid;
    private uint oldParametersHash;

    internal override void UpdateUI()
    {
        // Horizontal is shown only while its value is 1 or more.
        VisibilityTable["Horizontal"] = Horizontal >= 1.0f ? true : false;
    }
    /// <summary>
    /// Scales band down linearly as f passes start over width. For example, band 2, start 1, width
    /// 1 and f 1.5 give n 0.5 and a result of 1.0. An f at or below start returns band, and an f at
    /// start + width or beyond returns 0.
    /// </summary>
    private float Attenuate(float band, float f, float start, float width = 1.0f)
    {
        float n = Math.Clamp((f - start) / width, 0.0f, 1.0f);

        return band * (1.0f - n);
    }
}
