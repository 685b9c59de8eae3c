/*
 * Captures a shape's output profile settings in a read-only struct by copying each member of a
 * ShapeProfile one for one. The constructor is the only place values are set, with no checks or
 * clamping, so any range rules must already hold in the ShapeProfile.
 */
namespace DalsaTec.Gaea.Nodes.Core.ShapeCore;

/// <summary>Immutable shape output profile.</summary>
internal readonly struct ResolvedShapeProfile
{
    public readonly ShapeMode Mode;
    public readonly float Height, Offset, OutlineThickness, ShellInnerRadius;
    public readonly ShapeEdge Edge;
    public readonly float Softness;
    public readonly ShapeEdgeProfile EdgeProfile;
    public readonly float EdgePower;
    /// <summary>
    /// Profile and EdgeProfile share the ShapeEdgeProfile type but are separate settings, each
    /// paired with its own power value.
    /// </summary>
    public readonly ShapeEdgeProfile Profile;
    public readonly float ProfilePower;
    public readonly ShapeInteriorProfile InteriorProfile;
    public readonly float InteriorProfilePower;
    public readonly float ContourSpacing, ContourThickness, ContourPhase;
    /// <summary>
    /// UseBevel and UseRim are flags stored next to the values they pair with; both flags and
    /// values are copied regardless of each other.
    /// </summary>
    public readonly bool UseBevel;
    public readonly float Bevel;
    public readonly bool UseRim;
    public readonly float RimHeight, RimWidth, RimOffset;

    public ResolvedShapeProfile(ShapeProfile profile)
    {
        this.Mode = profile.Mode;
        this.Height = profile.Height;
        this.Offset = profile.Offset;
        this.OutlineThickness = profile.OutlineThickness;
        this.ShellInnerRadius = profile.ShellInnerRadius;
        this.Edge = profile.Edge;
        this.Softness = profile.Softness;
        this.EdgeProfile = profile.EdgeProfile;
        this.EdgePower = profile.EdgePower;
        this.Profile = profile.Profile;
        this.ProfilePower = profile.ProfilePower;
        this.InteriorProfile = profile.InteriorProfile;
        this.InteriorProfilePower = profile.InteriorProfilePower;
        this.ContourSpacing = profile.ContourSpacing;
        this.ContourThickness = profile.ContourThickness;
        this.ContourPhase = profile.ContourPhase;
        this.UseBevel = profile.UseBevel;
        this.Bevel = profile.Bevel;
        this.UseRim = profile.UseRim;
        this.RimHeight = profile.RimHeight;
        this.RimWidth = profile.RimWidth;
        this.RimOffset = profile.RimOffset;
    }
}
