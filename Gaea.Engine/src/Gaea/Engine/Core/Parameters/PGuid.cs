/*
 * Wraps one Guid as a named parameter whose value is written as an XML attribute, and copies
 * itself with a member-wise clone.
 */
using System;
using System.Xml.Serialization;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    /// <summary>
    /// Identifier parameter stored as an XML attribute.
    /// </summary>
    [Serializable]
    public class PGuid : Parameter, ICloneable
    {
        private Guid store;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor, then sets Value from the attribute.
        /// </summary>
        public PGuid()
        {
            type = ParamaterType.Guid;
        }

        public PGuid(string n)
        {
            name = n;
            // Guid.Empty is used here as the "not yet assigned" value.
            Value = Guid.Empty;
            type = ParamaterType.Guid;
        }

        public PGuid(string n, Guid v)
        {
            name = n;
            Value = v;
            type = ParamaterType.Guid;
        }

        [XmlAttribute]
        public Guid Value
        {
            get => store;
            set => store = value;
        }

        public override string ToString() => Name + ": " + Value;

        public override string O() => $"{GetType().Name}({Value})";

        /// <summary>
        /// Guid is a value type, so the clone gets its own copy of Value.
        /// </summary>
        public object Clone() => MemberwiseClone();
    }
}
