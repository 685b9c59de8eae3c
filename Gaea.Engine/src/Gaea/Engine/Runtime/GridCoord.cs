/*
 * GridCoord is an integer X and Y pair that serializes as two XML attributes. ToString gives, for
 * example, "3, 7".
 */
using System.Xml.Serialization;


namespace Gaea.Engine.Runtime
{
    public struct GridCoord
    {
        public GridCoord(int x, int y)
        {
            _x = x;
            _y = y;
        }

        int _x;
        int _y;


        [XmlAttribute]
        public int X
        {
            get { return _x; }
            set { _x = value; }
        }


        [XmlAttribute]
        public int Y
        {
            get { return _y; }
            set { _y = value; }
        }


        public override string ToString()
        {
            return X + ", " + Y;
        }
    }
}
