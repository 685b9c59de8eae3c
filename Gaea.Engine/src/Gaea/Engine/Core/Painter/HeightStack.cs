/*
 * Groups five jagged float buffers, a primary output and four more, in one struct.
 */
namespace Gaea.Engine.Core.Painter
{
    /// <summary>
    /// Copying the struct copies only the array references, so copies share buffers and writes
    /// through one are seen through the other. A default instance holds five nulls.
    /// </summary>
    public struct HeightStack
    {
        private float[][] outPrime;

        private float[][] out2;

        private float[][] out3;

        private float[][] out4;

        private float[][] out5;

        /// <summary>
        /// The properties are internal, so only this assembly reads or sets the buffers.
        /// </summary>
        internal float[][] OutPrime
        {
            get
            {
                return outPrime;
            }
            set
            {
                outPrime = value;
            }
        }

        internal float[][] Out2
        {
            get
            {
                return out2;
            }
            set
            {
                out2 = value;
            }
        }

        internal float[][] Out3
        {
            get
            {
                return out3;
            }
            set
            {
                out3 = value;
            }
        }

        internal float[][] Out4
        {
            get
            {
                return out4;
            }
            set
            {
                out4 = value;
            }
        }

        internal float[][] Out5
        {
            get
            {
                return out5;
            }
            set
            {
                out5 = value;
            }
        }
    }
}
