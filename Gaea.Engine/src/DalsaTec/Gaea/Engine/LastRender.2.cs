using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Engine
{
    /// <summary>
    /// Holds information about the last render
    /// </summary>
    public static class LastRender
    {
        /// <summary>
        /// Node which had its viewport rendered
        /// </summary>
        public static int Node { get; set; } = 0;

        /// <summary>
        /// Width of the rendered image
        /// </summary>
        public static int Width { get; set; }

        /// <summary>
        /// Height of the rendered image
        /// </summary>
        public static int Height { get; set; }

        /// <summary>
        /// Number of channels in the rendered image
        /// </summary>
        public static int Channels { get; set; } = 4;

        /// <summary>
        /// Raw bytes from the last render
        /// </summary>
        public static PoolArray<byte> Bytes { get; set; } = null;
    }
}
