/*
 * Holds the plain settings of one CLUTLayer: a source layer index, a position, clip and fade
 * pairs, and enabled and flip switches, with no behaviour of its own.
 */
using MessagePack;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
    public class CLUTLayer
    {
        public int SourceLayer { get => _sourceLayer; set => _sourceLayer = value; }
        private int _sourceLayer = 0;
        public int Position { get => _position; set => _position = value; }
        private int _position = 0;
        public Float2 Clip { get => _clip; set => _clip = value; }
        private Float2 _clip = new Float2();
        public Float2 Fade { get => _fade; set => _fade = value; }
        private Float2 _fade = new Float2();

        public bool IsEnabled { get => _enabled; set => _enabled = value; }
        /// <summary>
        /// New layers start disabled and unflipped, with zeroed indices and default Float2 pairs.
        /// </summary>
        private bool _enabled = false;
        public bool Flip { get => _flip; set => _flip = value; }
        private bool _flip = false;
    }
}
