/*
 * A mutable integer X/Y pair whose properties serialize as XML attributes. The parameterless
 * constructor lets XmlSerializer create it, leaving both values at 0.
 */
using System.Windows.Controls;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Painter;

namespace Gaea.Engine.Core.Painter
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using System.Xml;
    using ConnectorDictionary = System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Gaea.UI.Graph.Connector>>>;
    using nvoid = System.Nullable<System.Guid>;
    using Gaea.Engine.Core.Types;
    using Xml;

    /// <summary>
    /// As a class, assigning a Coord shares one instance, so a change made through any reference is
    /// seen by all of them, unlike the Types.Point struct.
    /// </summary>
    public class Coord
    {
        private int _x;
        private int _y;
        
        public Coord() {}
        public Coord(int x, int y) {
            _x = x;
            _y = y;
        }
            
            
        [System.Xml.Serialization.XmlAttribute()]
        public int X
        {
            get { return _x; }
            set { _x = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public int Y
        {
            get { return _y; }
            set { _y = value; }
        }
    }
}
