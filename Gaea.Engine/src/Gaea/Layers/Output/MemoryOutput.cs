/*
 * Copies the first input heightfield into a named SharedMemory float array each time the layer is
 * processed. InitializeLayer sets up a Filename parameter and one terrain input port. Process
 * reads that name and the build resolution, releases any block it made before, then allocates a
 * fresh block and writes the data into it.
 */
using Gaea.Engine.Core.Cache;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using Gaea.Utils;
using SharedMemory;
using System;

namespace Gaea.Layers.Output
{
    [Serializable]
    public class MemoryOutput : LayerBase
    {
        /// <summary>
        /// Kept between Process calls so the previous block can be disposed, and left out of
        /// serialization.
        /// </summary>
        [NonSerialized]
        private SharedArray<float> sharedBlock;

        public MemoryOutput()
        {
            base.Description = "Output of type Memory";
            base.Category = NodeClass.Output;
        }
        public override void InitializeLayer()
        {
            ParamList Parameters = new ParamList
            {
                new PTitle("Settings", false)
                {
                    AdvancedParam = false
                },
                new PString("Filename")

            };

            base.Parameters = Parameters;
            // This guard keeps a repeat call from adding a second input port.
            if (base.Inputs.Count == 0)
            {
                base.Inputs.Add(new NodePort("Input", 0, PortType.Terrain, false));
            }


            base.Update();
        }
        public override bool Process(BuildContext context, ref Heightfield[] heightfields, ref Heightfield mask)
        {
            string text = GetValue("Filename");
            var t = context.BuildSettings.Resolution;
            // The same name is reused on every build, so the old block is released before a new
            // one is made.
            if (sharedBlock != null)
            {
                sharedBlock.Dispose();
                sharedBlock = null;
            }
            // Holds X*Y heights plus 4 extra floats, so 1024x1024 gives 1,048,580 elements.
            SharedArray<float> vex = new SharedArray<float>(text, t.X * t.Y + 4);
            sharedBlock = vex;
            vex.Write(gfloat.d(heightfields[0]));
            return true;
        }
    }
}
