/*
 * Describes a named double parameter with a default, a range, a danger threshold and a text form.
 * Only Value is written to XML, as an attribute; the bounds, the default and the danger settings
 * carry XmlIgnore.
 */
using System;
using System.Xml.Serialization;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PDouble : Parameter, ICloneable
    {
        private double def;
        private double min = 0;
        private double max = 1;
        /// <summary>
        /// Starts at positive infinity, which no finite value exceeds.
        /// </summary>
        private double danger = Double.PositiveInfinity;
        private string danText;
        private double store;

        public PDouble()
        {
            type = ParamaterType.Double;
        }

        public PDouble(string n, double v, double min = 0, double max = 1, bool nPerc = false)
        {
            name = n;
            type = ParamaterType.Double;
            Default = Value = v;
            this.min = min;
            this.max = max;
            // A range ending at 1 is shown as a percentage unless nPerc is set. PDouble("a", 0.5)
            // gets Percentage, while a max of 10 or nPerc set to true leaves the display type
            // unchanged.
            if (max == 1 && nPerc == false)
                DisplayType = ParameterDisplayType.Percentage;
        }

        [XmlIgnore]
        public double Min { get => min; set => min = value; }

        [XmlIgnore]
        public double Max { get => max; set => max = value; }

        [XmlIgnore]
        public double Danger { get => danger; set => danger = value; }

        [XmlIgnore]
        public string DangerText { get => danText; set => danText = value; }

        [XmlIgnore]
        public double Default
        {
            get => def;
            set => def = value;
        }

        [XmlAttribute]
        public double Value
        {
            get => store;
            // Nothing here clamps Value, so it may lie outside Min..Max.
            set => store = value;
        }

        public object Clone() => MemberwiseClone();

        public override string ToString() => Name + ": " + Value;

        public override string O() => $"{GetType().Name}({Value})";
    }
}
