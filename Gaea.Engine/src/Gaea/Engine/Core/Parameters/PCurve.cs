/*
 * Holds a named curve as a list of points, starts with a default straight line from (0,0) to
 * (1,1), and renders the curve as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Gaea.Core.Parameters;
using Gaea.Core.Types;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PCurve : Parameter, ICloneable
    {
        List<CurvePoint> defaults = new List<CurvePoint>
        {
            new CurvePoint ( 0, 0 ), new CurvePoint ( 1, 1 )
        };

        List<CurvePoint> store = new List<CurvePoint>();

        public PCurve()
        {
            type = ParamaterType.Curve;
        }

        public PCurve(string n, List<CurvePoint> v)
        {
            name = n;
            type = ParamaterType.Curve;
            // The given list is kept by reference, not copied, and Default keeps the (0,0) to
            // (1,1) line.
            Value = v;
        }

        [XmlIgnore]
        public List<CurvePoint> Default
        {
            get => defaults;
            set => defaults = value;
        }

        public List<CurvePoint> Value { get => store; set => store = value; }

        /// <summary>
        /// Makes a shallow copy, so the clone shares both point lists with the original.
        /// </summary>
        public object Clone() => MemberwiseClone();

        public override string ToString()
        {
            string r = $"{Name}: ";

            foreach (CurvePoint curveDrawerPoint in store)
                r += $" {curveDrawerPoint}";
            return r;
        }

        /// <summary>
        /// Joins each point as X,Y with pipes; the points (0,0) and (1,1) give "PCurve(0,0|1,1)".
        /// </summary>
        public override string O() => $"{GetType().Name}({string.Join("|", Value.Select(p => p.X + "," + p.Y))})";

    }
}
