namespace DalsaTec.Gaea.Engine.Fx;

#region Annotations

/// <summary>
/// Kind of change an <see cref="AnnotationChange"/> describes.
/// </summary>
public enum AnnotationChangeKind
{
    /// <summary>A new annotation was added.</summary>
    Added,
    /// <summary>An existing annotation's properties or UV changed.</summary>
    Updated,
    /// <summary>An annotation was removed.</summary>
    Removed,
    /// <summary>Every annotation was removed at once.</summary>
    Cleared,
    Reset,
}

/// <summary>
/// Describes a single change to the annotation set.
/// </summary>
public sealed record AnnotationChange( AnnotationChangeKind Kind, Guid Id );

#endregion
