using System;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine.Fx;

[Serializable]
public enum EdgeBehaviour : Int32
{
    Edge = 0,
    Mirror = 1,
}

public enum RenderIntent : Int32
{
    /// <summary>
    /// It displays as "Heightfield" but stays separate from Heightfield (1).
    /// </summary>
    [Description(@"Heightfield")]
    Default = 0,
    Heightfield = 1,
    Mask = 2,
    Color = 3,
    Raw = 4,
}
