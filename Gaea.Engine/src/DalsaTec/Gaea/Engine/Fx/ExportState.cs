namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Export state
/// </summary>
public enum ExportState
{
    /// <summary>
    /// Node won't export
    /// </summary>
    WontExport = 0,
    /// <summary>
    /// Node will export
    /// </summary>
    WillExport = 1,
    /// <summary>
    /// Node has exported
    /// </summary>
    HasExported = 2,
    Enabled,
    HasToCache,
    None,
    Pending,
    Preserve,
    Defer,
    Off,
    Finished,
}
