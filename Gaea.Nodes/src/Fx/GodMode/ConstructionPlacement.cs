/*
 * A placed construction: a Guid identity, a source index, visibility, color, and owned transform
 * and composition objects. Clone builds copies of both sub-objects and keeps the Id unless
 * newIdentity is true; CopyFrom writes into the existing sub-objects and leaves this Id unchanged.
 */
using System.ComponentModel;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.GodMode;

public sealed class ConstructionPlacement : IPropable
{
    public Guid Id { get; set; }
    public int SourceIndex { get; set; }

    [Parameter(true, 0.0f, 1f)]
    [DefaultValue(true)]
    public bool IsVisible { get; set; }

    [Parameter]
    public int Color { get; set; }

    public ConstructionTransform Transform { get; set; }
    public ConstructionComposition Composition { get; set; }

    public ConstructionPlacement()
    {
        Id = Guid.NewGuid();
        // DefaultValue only describes the default, so the constructor must set IsVisible to true
        // itself.
        IsVisible = true;
        Transform = new ConstructionTransform();
        Composition = new ConstructionComposition();
    }

    public ConstructionPlacement Clone(bool newIdentity = false)
    {
        return new ConstructionPlacement()
        {
            Id = newIdentity ? Guid.NewGuid() : Id,
            SourceIndex = SourceIndex,
            IsVisible = IsVisible,
            Color = Color,
            Transform = Transform.Clone(),
            Composition = Composition.Clone()
        };
    }

    public void CopyFrom(ConstructionPlacement other)
    {
        SourceIndex = other.SourceIndex;
        IsVisible = other.IsVisible;
        Color = other.Color;
        Transform.CopyFrom(other.Transform);
        Composition.CopyFrom(other.Composition);
    }

    /// <summary>
    /// SourceIndex is shown one-based, so index 0 prints Placement: 1.
    /// </summary>
    public override string ToString() => $"Placement: {SourceIndex + 1}";
}
