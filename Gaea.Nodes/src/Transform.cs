#region

using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.SyclFunctions;
using DalsaTec.Gaea.Engine.Utilities;
using DalsaTec.Gaea.Nodes.Core;

#endregion

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Transform a map by translation, rotation and/or scale.
/// </summary>
[Name("Transform")]
[Family("Transform")]
[Toolbox(NodeCategory.Modifier)]
[ShortCode("tf")]
[Classification(Classification.Preview)]
[Gizmo(GizmoType.Unified)]
[RequiresBaking]
public class Transform : Node
{
    #region Parameters

    /// <summary>
    /// Translate the map in the X axis
    /// </summary>
    [Group("Position")]
    [Parameter(0, -1.0f, 1.0f)]
    public float OffsetX
    {
        get;
        set;
    }

    /// <summary>
    /// Translate the map in the Y axis
    /// </summary>
    [Parameter(0, -1.0f, 1.0f)]
    public float OffsetY
    {
        get;
        set;
    }

    /// <summary>
    /// The scale to apply to all channels.
    /// </summary>
    [Parameter(1.0f, 0.0f, 2.0f)]
    public float OffsetZ
    {
        get;
        set;
    }

    /// <summary>
    /// Scale the map
    /// </summary>
    [Group("Scale")]
    [Parameter(true, 0, 1)]
    public bool Uniform
    {
        get;
        set;
    }

    /// <summary>
    /// Scale uniformly.
    /// </summary>
    [Parameter(1.0f, 0.0001f, 10.0f)]
    [Curve(3)]
    public float Scale
    {
        get;
        set;
    }

    /// <summary>
    /// Horizontal scaling.
    /// </summary>
    [Parameter(1.0f, 0.0001f, 10.0f)]
    public float ScaleX
    {
        get;
        set;
    }

    /// <summary>
    /// Vertical scaling.
    /// </summary>
    [Parameter(1.0f, 0.0001f, 10.0f)]
    public float ScaleY
    {
        get;
        set;
    }

    /// <summary>
    /// The rotation amount applied to the map in degrees.
    /// </summary>
    [Group("Rotation")]
    [Parameter(0f, 0, 360.0f)]
    [Name("Angle")]
    public float Rotate
    {
        get;
        set;
    }

    /// <summary>
    /// The blend mode to employ when performing the transformation.
    /// </summary>
    [Group("Settings")]
    [Parameter(Parameters.Default, Transformer.BlendMode.Over, 0.0f, 1.0f)]
    public Transformer.BlendMode BlendMode
    {
        get;
        set;
    }

    /// <summary>
    /// Adds a transition at the edges of the map to remove seams.
    /// </summary>
    [Parameter(Parameters.ReadOnly, EdgeFade.None, 0.0f, 1.0f)]
    public EdgeFade Edges
    {
        get;
        set;
    }

    /// <summary>
    /// Quality of the interpolation
    /// </summary>
    [Parameter(Parameters.Default, ResizeQuality.Medium, 0.0f, 1.0f)]
    public ResizeQuality Quality
    {
        get;
        set;
    }

    #endregion

    #region Gizmos

    internal override void GizmoHit(Vector3 hit)
    {
        OffsetX = hit.X.Snap();
        // The gizmo's Y axis runs opposite to the offset's, so Y is mirrored against the input
        // height here and mirrored back in GetGizmoPosition.
        OffsetY = (In.Resolution.Y - hit.Y).Snap();
    }

    internal override void Gizmo2DHit(Vector3 hit, float rotate = 0.0f, float scale = 1.0f)
    {
        OffsetX = hit.X.Snap();
        OffsetY = hit.Y.Snap();
        // Z carries the height multiplier, not a position; it is stored as is, without snapping.
        OffsetZ = hit.Z;

        Scale = scale;
        Rotate = rotate;
    }

    internal override Vector3 Gizmo2DPosition()
    {
        // Offsets are stored snapped, so they are unsnapped before going back to the gizmo.
        return new Vector3(OffsetX.Unsnap(), OffsetY.Unsnap(), OffsetZ);
    }

    internal override Vector3 GetGizmoPosition()
    {
        return new Vector3(OffsetX.Unsnap(), In.Resolution.Y - OffsetY.Unsnap(), OffsetZ);
    }

    /// <summary>
    /// Gizmo rotation and scale.
    /// </summary>
    /// <returns></returns>
    internal override Vector2 GizmoRotateScale()
    {
        return new Vector2(Rotate, Scale);
    }

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="Transform"/> class.
    /// </summary>
    public Transform()
    {
        OffsetZ = 1.0f;
        ScaleX = 1.0f;
        // On by default, matching the declared default, so only Scale applies until the user turns
        // Uniform off.
        Uniform = true;
        Scale = 1.0f;
        ScaleY = 1.0f;
        BlendMode = Transformer.BlendMode.Over;
        Quality = ResizeQuality.Medium;

        Name = "Transform";
        Ports.Add(new Port(Node.PORT_SOURCE, PortType.Optional));
        // Version 3 marks the current layout of saved parameters for this node.
        Version = 3;
    }

    #endregion

    #region UI

    /// <summary>
    /// Update the node UI.
    /// </summary>
    internal override void UpdateUI()
    {
        // With Uniform on only Scale applies, so the per-axis sliders are hidden.
        VisibilityTable["ScaleX"] = !Uniform;
        VisibilityTable["ScaleY"] = !Uniform;
    }

    #endregion

    #region Build

    /// <summary>
    /// Build the node.
    /// </summary>
    internal override void Build()
    {
        var source = In.Copy();
        // With no background connected, a flat zero map is used, so the transform lands over an
        // empty field.
        var background = Ins[1].AsTerrainLevel()?.Copy() ?? 0.0f.ToMap();

        if (source.NumberOfChannels > 1)
        {
            // A single-channel background is converted to a map before being indexed per channel
            // alongside the colour source.
            if (background.NumberOfChannels == 1)
            {
                background = background.ToRgb();
            }

            var res = new List<Map>();
            for (var i = 0; i < source.NumberOfChannels; i++)
            {
                // Each channel is copied into its own map so the per-channel fade and transform
                // never touch the shared source.
                var s = source[i].ToArray().ToMap();
                var b = background[i].ToArray().ToMap();

                // Height is scaled before the edge fade, so the fade works on the scaled values.
                s *= OffsetZ;

                switch (Edges)
                {
                    case EdgeFade.Soft:
                        s = s.DivergenceLaplace(8, 75);
                        break;
                    case EdgeFade.Thin:
                        s = s.Fade(4);
                        break;
                    case EdgeFade.Wide:
                        s = s.Fade(20);
                        // Wide runs two fades, a 20 then a 10, for a longer falloff than Thin's
                        // single 4.
                        s = s.Fade(10);
                        break;
                }

                // The transform writes into b, the background channel, which then holds the
                // result. The centre is offset by half, so zero offsets leave the map in place.
                // Without Uniform, Scale still multiplies both axes, so Scale 2 with ScaleX 0.5
                // gives an X factor of 1.
                Transformer.MultiTransform(s, b,
                    new Vector2((OffsetX + 0.5f).Unsnap(), (OffsetY + 0.5f).Unsnap()), Uniform ? new Vector2(Scale) : Scale * new Vector2(ScaleX, ScaleY),
                    Rotate, 0.0f, BlendMode, (Transformer.TransformQuality)Quality);

                res.Add(b);
            }

            // Colour output is set only on the multi-channel path; the single-channel path keeps
            // the default view.
            RenderAsColor();
            Commit(new Map(res.ToArray()));
            return;
        }

        // Scaling happens on the copy, so the upstream input is never changed.
        source *= OffsetZ;

        switch (Edges)
        {
            case EdgeFade.Soft:
                source = source.DivergenceLaplace(8, 75);
                break;
            case EdgeFade.Thin:
                source = source.Fade(4);
                break;
            case EdgeFade.Wide:
                source = source.Fade(20);
                source = source.Fade(10);
                break;
        }

        // Same centre and scale rules as the colour path above; the result is written into the
        // background.
        Transformer.MultiTransform(source, background,
            new Vector2((OffsetX + 0.5f).Unsnap(), (OffsetY + 0.5f).Unsnap()),
            Uniform ? new Vector2(Scale) : Scale * new Vector2(ScaleX, ScaleY),
            Rotate, 0.0f, BlendMode, (Transformer.TransformQuality)Quality);

        // The background now holds the blended result, so it is what gets committed.
        Commit(background);
    }

    #endregion
}
