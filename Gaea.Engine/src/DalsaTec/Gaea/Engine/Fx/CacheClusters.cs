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
    // Names other callers use for the clusters above: the baked caches, the normal (preview,
    // build, output) caches and the HQ caches
    A = Bakes,
    Bake = Bakes,
    Baked = Bakes,
    B = Primary,
    Build = Primary,
    ClusterA = Primary,
    Default = Primary,
    Output = Primary,
    Preview = Primary,
    HD = HQ,
    HighResolution = HQ,
}
