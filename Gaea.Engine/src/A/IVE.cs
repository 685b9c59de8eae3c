using System.Threading.Tasks;

namespace A
{
    /// <summary>
    /// General threading utilities
    /// </summary>
    public static class IVE
    {
        private static int maxThreadCount = -1;

        /// <summary>
        /// Max Threads for threading operations across the board.
        /// </summary>
        public static int S
        {
            get
            {
                // The getter and setter go through separate delegates, KUT.C and UUT.C.
                return KUT.C.Invoke();
            }
            set
            {
                UUT.C.Invoke(value);
            }
        }

        /// <summary>
        /// Used by Parallel.For
        /// </summary>
        /// <param name="maxThreads"></param>
        /// <returns></returns>
        public static ParallelOptions E(int maxThreads = -1)
        {
            // The default of -1 is forwarded unchanged to OUT.C.
            return OUT.C.Invoke(maxThreads);
        }
    }
}
