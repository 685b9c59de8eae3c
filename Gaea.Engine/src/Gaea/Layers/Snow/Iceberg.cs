/*
 * Declares a Snow-class layer named Iceberg with three layers and no erosion input; it sets
 * nothing beyond these.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using System;

namespace Gaea.Layers.Snow
{
    [Serializable]
    public class Iceberg : LayerBase
    {
        public Iceberg()
        {
            Name = "Iceberg";
            LayerType = NodeClass.Snow;
            NeedsErosionInput = false;
            NumberOfLayers = 3;
        }
    }
}
