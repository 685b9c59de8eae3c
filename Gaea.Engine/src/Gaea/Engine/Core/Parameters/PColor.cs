/*
 * Wraps a WPF color as a named parameter with a default, a separate Rgba value and a text form
 * built by O.
 */
using System;
using System.Windows.Media;
using System.Xml.Serialization;
using Gaea.Core.Parameters;
using Gaea.Engine.Core.Types;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PColor : Parameter, ICloneable
    {
        /// <summary>
        /// Both Color fields are left out of binary serialization, and their properties carry
        /// XmlIgnore, so Underlying is the only color member that either serializer writes.
        /// </summary>
        [NonSerialized] private Color store;
        [NonSerialized] private Color _default;
        private Rgba underlying;

        public PColor()
        {
            type = ParamaterType.Color;
        }

        public PColor(string n, Color v)
        {
            name = n;
            Default = Value = v;
            type = ParamaterType.Color;
        }

        [XmlIgnore]
        public Color Default
        {
            get => _default;
            set => _default = value;
        }

        [XmlIgnore]
        public Color Value { get => store; set => store = value; }

        public Rgba Underlying { get => underlying; set => underlying = value; }

        public override string ToString() => $"{Name}: {Value}";

        public override string O() => $"{GetType().Name}({AttrUtils.SerializeColor(Value)})";

        /// <summary>
        /// Makes a shallow copy of every field.
        /// </summary>
        public object Clone() => MemberwiseClone();

    }
}
