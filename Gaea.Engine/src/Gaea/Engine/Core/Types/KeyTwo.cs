using System.Xml.Serialization;

namespace Gaea.Engine.Core.Types
{
    /// <summary>
    /// A pair of integer coordinates.
    /// </summary>
    public class KeyTwo
    {
        private int x;
        private int y;

        public KeyTwo() { }

        /// <summary>
        /// Sets the values through the properties, so the XML and code paths stay identical.
        /// </summary>
        public KeyTwo(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// X coordinate
        /// </summary>
        [XmlAttribute]
        public int X { get => x; set => x = value; }

        /// <summary>
        /// Y coordinate
        /// </summary>
        [XmlAttribute]
        public int Y { get => y; set => y = value; }
    }
}
