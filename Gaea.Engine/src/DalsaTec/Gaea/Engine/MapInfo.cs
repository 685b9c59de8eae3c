using DalsaTec.Gaea.Engine.Fx;
namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Defines extended map parameters
/// </summary>
[Serializable]
public struct MapInfo {
    /// <summary>
    /// Defines how multiple imports and later nodes are handled
    /// </summary>
    RenderIntent renderIntent;
    
    /// <summary>
    /// Defines extended map parameters
    /// </summary>
    public MapInfo() {
        // This explicit parameterless constructor makes new MapInfo() start as Intersect, but
        // default(MapInfo) skips it.
        RenderIntent = RenderIntent.Intersect;
    }
    
    /// <summary>
    /// Defines how multiple imports and later nodes are handled
    /// </summary>
    public RenderIntent RenderIntent { readonly get => renderIntent; set => renderIntent = value; }
}
