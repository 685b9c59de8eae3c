using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// The Asset type
/// </summary>
public enum AssetType
{
    /// <summary>
    /// Represents a standalone file that doesn't require external dependencies
    /// A standalone file, such as a graph, hydraulic simulation settings, weather settings, thermal settings, erosion settings
    /// </summary>
    Standalone,
    /// <summary>
    /// Represents a world file, which is a collection of nodes, assets, cameras, textures and other references
    /// </summary>
    World,
    /// <summary>
    /// Represents a sculpt file, which is a collection of sculpt data.
    /// </summary>
    Sculpt,
    /// <summary>
    /// Represents a animation, which is a collection of frames.
    /// </summary>
    Animation,
    /// <summary>
    /// Represents a node component, which is a subgraph that is displayed as a regular node
    /// </summary>
    Component,
    MacroTerrain,
}
