namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Memory clusters
/// </summary>
public enum CacheClusters
{
    /// <summary>
    /// Primary cluster contains normal cache blocks
    /// </summary>
    Primary = 0,
    /// <summary>
    /// Bakes cluster contains baked cache blocks. Used for deliberate baking.
    /// </summary>
    Bakes,
    /// <summary>
    /// Mixed cluster typically contains baked and primary cache blocks.
    /// </summary>
    Mixed,
    /// <summary>
    /// HQ cluster contains HQ cache blocks, such as hybrid builds
    /// </summary>
    HQ,
    /// <summary>
    /// Temporary cluster contains temporary cache blocks
    /// </summary>
    Temporary,
    A,
    B,
    Bake,
    Baked,
    Build,
    ClusterA,
    Default,
    HD,
    HighResolution,
    Output,
    Preview,
    Segment,
    Cache,
    None,
    Performance,
    Proxy,
    Viewport,
    // Names the nodes use for their own intermediate maps, held in the temporary cluster
    Imports = Temporary,
    Internal = Temporary,
    Items = Temporary,
}
