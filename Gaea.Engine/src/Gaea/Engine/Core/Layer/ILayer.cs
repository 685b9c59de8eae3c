/*
 * Contract for a layer: its identity, node type, display and file names, flags such as pinned,
 * bypassed, savable, saving, broken and tile-blended, its parameters and ports, and a Process step
 * run within a build context.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Engine.Core.Layer;

public interface ILayer
{
    Guid Id { get; set; }

    NodeClass NodeType { get; set; }

    string DisplayName { get; set; }

    string FileName { get; set; }

    bool IsPinned { get; set; }

    bool IsBypassed { get; set; }

    bool IsSavable { get; set; }

    bool IsSaving { get; set; }

    bool IsBroken { get; set; }

    bool IsTileBlended { get; set; }

    string Name { get; set; }

    ParamList Parameters { get; set; }

    PortList Ports { get; set; }

    /// <summary>
    /// h and mask are passed by ref, so an implementation may swap in a new array or mask object,
    /// and the caller sees the new references once the call returns.
    /// </summary>
    bool Process(BuildContext context, ref Heightfield[] h, ref Heightfield mask);
}
