/*
 * Describes a named parameter that holds a pair of doubles, A and B, each with its own default,
 * and both share one Min..Max range. Only ValueA and ValueB are written to XML, as attributes.
 */
using System;
using System.Xml.Serialization;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PRange : Parameter, ICloneable
    {
        private double def1;
        private double def2;
        private double store1;
        private double store2;
        private double min;
        private double max;

        /// <summary>
        /// Leaves Min and Max at 0.
        /// </summary>
        public PRange()
        {
            type = ParamaterType.Range;
        }

        /// <summary>
        /// Nothing orders or clamps the pair, so v1 of 0.8 and v2 of 0.2 are stored as given.
        /// </summary>
        public PRange(string n, double v1, double v2, double min = 0, double max = 1)
        {
            name = n;
            type = ParamaterType.Range;
            DefaultA = ValueA = v1;
            DefaultB = ValueB = v2;
            this.min = min;
            this.max = max;
        }

        [XmlIgnore]
        public double Min { get => min; set => min = value; }

        [XmlIgnore]
        public double Max { get => max; set => max = value; }

        [XmlIgnore]
        public double DefaultA
        {
            get => def1;
            set => def1 = value;
        }

        [XmlIgnore]
        public double DefaultB
        {
            get => def2;
            set => def2 = value;
        }

        [XmlAttribute]
        public double ValueA
        {
            get => store1;
            set => store1 = value;
        }

        [XmlAttribute]
        public double ValueB
        {
            get => store2;
            set => store2 = value;
        }

        public override string ToString() => Name + ": " + ValueA + ", " + ValueB;

        /// <summary>
        /// With ValueA 0.2 and ValueB 0.8 this gives "PRange(0.2,0.8)", while ToString separates
        /// the two values with a comma and a space.
        /// </summary>
        public override string O() => $"{GetType().Name}({ValueA},{ValueB})";

        /// <summary>
        /// Makes a shallow copy of every field.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }
}
