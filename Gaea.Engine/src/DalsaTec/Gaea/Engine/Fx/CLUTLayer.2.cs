using MessagePack;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
    public class CLUTLayer
    {
        /// <summary>
        /// These layer settings are static, so every CLUTLayer instance shares one value; only
        /// IsEnabled and Flip are per instance.
        /// </summary>
        public static int SourceLayer { get => _sourceLayer; set => _sourceLayer = value; }
        private static int _sourceLayer = 0;
        public static int Position { get => _position; set => _position = value; }
        private static int _position = 0;
        public static Float2 Clip { get => _clip; set => _clip = value; }
        private static Float2 _clip = new Float2();
        public static Float2 Fade { get => _fade; set => _fade = value; }
        private static Float2 _fade = new Float2();

        public bool IsEnabled { get => _enabled; set => _enabled = value; }
        private bool _enabled = false;
        public bool Flip { get => _flip; set => _flip = value; }
        private bool _flip = false;
    }
}
