namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Build context type
/// </summary>
public enum BuildContextType
{
    /// <summary>
    /// Default build context
    /// </summary>
    Default,
    /// <summary>
    /// Portable build context
    /// </summary>
    Portable,
    Preview,
}
