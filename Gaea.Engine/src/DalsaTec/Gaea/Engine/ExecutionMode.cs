namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Faster is 0, so an unset mode picks the lower-precision option.
/// </summary>
public enum ExecutionMode
{
    /// <summary>Lower precision, faster.</summary>
    Faster,
    /// <summary>Higher precision, slower.</summary>
    Safer
}
