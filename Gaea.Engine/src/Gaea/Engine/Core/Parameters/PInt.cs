/*
 * Describes a named integer parameter that is displayed as an integer and has a default, a range,
 * a danger threshold and a text form. Only Value is written to XML, as an attribute.
 */
using System;
using System.Xml.Serialization;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PInt : Parameter, ICloneable
    {
        private int def;
        private int min;
        private int max;
        /// <summary>
        /// Starts at Int32.MaxValue, so no int value can exceed it.
        /// </summary>
        private int danger = Int32.MaxValue;
        private string danText;
        private int store;

        /// <summary>
        /// Leaves Min and Max at 0, while the other constructor defaults to the range 0..10.
        /// </summary>
        public PInt()
        {
            type = ParamaterType.Integer;
            DisplayType = ParameterDisplayType.Integer;
        }

        public PInt(string n, int v, int min = 0, int max = 10)
        {
            name = n;
            type = ParamaterType.Integer;
            DisplayType = ParameterDisplayType.Integer;
            // Value and Default both start as v, and v is not checked against the range; for
            // example, PInt("n", 3) gives 3 within 0..10.
            Default = Value = v;
            this.min = min;
            this.max = max;
        }

        [XmlIgnore]
        public int Min { get => min; set => min = value; }

        [XmlIgnore]
        public int Max { get => max; set => max = value; }

        [XmlIgnore]
        public int Danger { get => danger; set => danger = value; }

        [XmlIgnore]
        public string DangerText { get => danText; set => danText = value; }

        [XmlIgnore]
        public int Default
        {
            get => def;
            set => def = value;
        }

        [XmlAttribute]
        public int Value
        {
            get => store;
            set => store = value;
        }

        public object Clone() => MemberwiseClone();

        public override string ToString() => Name + ": " + Value;

        public override string O() => $"{GetType().Name}({Value})";

    }
}
