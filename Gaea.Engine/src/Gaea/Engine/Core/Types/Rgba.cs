/*
 * Rgba is a colour value with four double channels that XmlSerializer writes as attributes named
 * R, G, B and A.
 */
using System;
using System.Xml.Serialization;


namespace Gaea.Engine.Core.Types
{
    [Serializable]
    public struct Rgba
    {
        /// <summary>
        /// Only an explicit constructor call applies these defaults: because Rgba is a struct, new
        /// Rgba() or default(Rgba) gives all four channels 0, including A, while new Rgba(0.5)
        /// gives R 0.5, G 0, B 0 and A 1.
        /// </summary>
        public Rgba(double r = 0, double g = 0, double b = 0, double a = 1)
        {
            _r = r;
            _g = g;
            _b = b;
            _a = a;
        }


        double _r;


        [XmlAttribute]
        public double R
        {
            get { return _r; }
            set { _r = value; }
        }


        double _g;


        [XmlAttribute]
        public double G
        {
            get { return _g; }
            set { _g = value; }
        }


        double _b;


        [XmlAttribute]
        public double B
        {
            get { return _b; }
            set { _b = value; }
        }


        double _a;


        [XmlAttribute]
        public double A
        {
            get { return _a; }
            set { _a = value; }
        }


        public override string ToString()
        {
            return R + ", " + G + ", " + B + " " + A;
        }
    }
}
