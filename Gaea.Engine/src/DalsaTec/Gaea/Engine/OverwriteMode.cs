namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Overwrite is 0, so it is the default.
/// </summary>
public enum OverwriteMode
{
    Overwrite,
    Increment,
    // The name the export node uses
    AutoNumber = Increment
}
