/*
 * Declares a private utility layer with two boolean parameters, UseMask and GrayColorSpace, whose
 * Process returns false without reading the inputs or committing anything.
 */
using System;
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using ImageMagick;

namespace Gaea.Layers.Filter
{
    [Serializable]
    public class Blocky : LayerBase
    {
        public Blocky()
        {
            Name      = "Blocky";
            NodeType  = NodeClass.UtilityNode;
            IsPrivate = true;
        }

        public override void InitializeLayer()
        {
            var paramList = new ParamList
            {
                new PBoolean("UseMask", false),
                new PBoolean("GrayColorSpace", true)
            };
            // Parameters is assigned before base.InitializeLayer runs, so that call runs with this
            // list in place.
            Parameters = paramList;
            base.InitializeLayer();
        }

        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            // The heightfields and mask are left unchanged and no progress is reported.
            return false;
        }
    }
}
