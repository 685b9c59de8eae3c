/*
 * A primitive node that takes its heights from a named shared-memory float array instead of
 * generating them. DC declares a buffer name and a boolean labelled "Close after reading". YC
 * opens the array by that name, copies it into a new Heightfield and passes that with E to RM.
 */
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using Gaea.Engine.Core.Types;
using SharedMemory;
using System;
using System.Linq;

namespace Gaea.Layers.Primitives
{
    [Serializable]
    public class MemoryInput : LayerBase
    {
        public MemoryInput()
        {
            Name = "MemoryIn";
            this.NodeType = Engine.Core.Node.NodeClass.Primitive;
        }

        public override void DC()
        {
            ParamList parameters = new ParamList
            {
              new PTitle("Shared Memory Buffer", false)
              {
                IsOpen = true
              },
              new PString("Buffer Name"),
              new PBoolean("Close after reading")
            };
            this.Parameters = parameters;
            this.Ports.U(true);
            base.DC();
        }

        public override bool YC(A.FZA C, ref Engine.Core.Cache.Heightfield[] S, ref Engine.Core.Cache.Heightfield E)
        {
            // Constructing sharedArray sits outside the try, so an exception from it is not caught
            // here and the finally block does not run.
            SharedArray<float> sharedArray = new SharedArray<float>(this.Parameters.N("Buffer Name").Value);
            try
            {
                // Any read failure is caught and the node returns false, since the output was
                // never set.
                RM(C, "Output", null, new Engine.Core.Cache.Heightfield(sharedArray.ToArray()), E);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs after a successful copy and after the catch's return alike. ToArray has
                // already copied the elements into a new managed array, so the Heightfield does
                // not depend on the shared memory after it is closed.
                sharedArray.Close();
            }
            return true;
        }
    }
}
