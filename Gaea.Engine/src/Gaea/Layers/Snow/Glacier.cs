/*
 * Declares a Snow-class layer named Glacier with three layers and no erosion input; it sets
 * nothing beyond these.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using System;

namespace Gaea.Layers.Snow
{
    [Serializable]
    public class Glacier : LayerBase
    {
        public Glacier()
        {
            Name = "Glacier";
            LayerType = NodeClass.Snow;
            NeedsErosionInput = false;
            NumberOfLayers = 3;
        }
    }
}
