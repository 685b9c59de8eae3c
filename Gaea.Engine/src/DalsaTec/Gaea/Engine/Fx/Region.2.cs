using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DalsaTec.Gaea.Engine.Utilities;
using System.Drawing;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// A user-defined section of a world to process
    /// </summary>
    public class Region : WorldPortion
    {
        // Color for the region in the viewport
        public Color Color { get; set; }

        // The position where the region should be located 
        public Float2 ProportionatePosition { get; set; }

        // Width of the region relative to the whole map
        public float ProportionateWidth { get => _proportionateWidth; set => _proportionateWidth = value; }
        /// <summary>
        /// Default width is 15 on the proportionate scale used against the whole map.
        /// </summary>
        private float _proportionateWidth = 15f;

        /// <summary>
        /// Width of the region in pixels (not tiles!)
        /// </summary>
        public int Size { get => _size; set => _size = value; }
        /// <summary>
        /// Measured in pixels, not tiles: five tiles plus three extra pixels by default.
        /// </summary>
        private int _size = (Assets.TileResolution * 5) + 3;

        /// <summary>
        /// Blend region preview
        /// </summary>
        public float Blend { get => _blend; set => _blend = value; }
        private float _blend = 4f;
    }
}
