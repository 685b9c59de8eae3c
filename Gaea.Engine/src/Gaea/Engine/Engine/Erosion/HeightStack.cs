/*
 * Groups five two-dimensional float grids into one value so they can be passed and returned
 * together; the properties only read and write the fields, with no checks or copying.
 */
namespace Gaea.Engine.Engine.Erosion
{
    /// <summary>
    /// Being a struct, assigning it copies only the five array references, so both copies still
    /// write into the same grids; a default instance holds five null arrays.
    /// </summary>
    public struct HeightStack
    {
        private float[,] outPrime;

        private float[,] out2;

        private float[,] out3;

        private float[,] out4;

        private float[,] out5;

        /// <summary>
        /// The setters accept any array, including null or one whose dimensions differ from the
        /// other grids.
        /// </summary>
        public float[,] OutPrime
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

        public float[,] Out2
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

        public float[,] Out3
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

        public float[,] Out4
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

        public float[,] Out5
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
