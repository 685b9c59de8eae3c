/*
 * A value-type integer X/Y pair that serializes as XML attributes and prints both values separated
 * by " x ".
 */
#pragma warning disable 1591

namespace Gaea.Engine.Core.Types {
    
    
    /// <summary>
    /// Assigning a Point copies it, so setting X on the copy leaves the original unchanged;
    /// default(Point) is 0, 0.
    /// </summary>
    public struct Point {
        
        private int _x;
        
        private int _y;
        
        public Point(int x, int y) {
            this._x = x;
            this._y = y;
        }

        [System.Xml.Serialization.XmlAttribute()]
        public int X {
            get {
                return _x;
            }
            set {
                _x = value;
            }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public int Y {
            get {
                return _y;
            }
            set {
                _y = value;
            }
        }

        public override string ToString() {
            // For example, new Point(3, 4) prints "3 x 4".
            return string.Format("{0} x {1}", this.X, this.Y);
        }
    }
}
#pragma warning restore 1591
