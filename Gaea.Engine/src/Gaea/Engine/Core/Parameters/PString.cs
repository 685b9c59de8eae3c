/*
 * Describes a named text parameter with a default, a filter and an OpenDialogType. Only Value is
 * written to XML, as an attribute.
 */
using System;
using System.Xml.Serialization;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PString : Parameter, ICloneable
    {
        private string store;
        private string dfault;
        private string filter;
        /// <summary>
        /// Backs the Type property and is separate from the inherited type field, which the
        /// constructors set to String.
        /// </summary>
        private OpenDialogType type1;

        public PString()
        {
            type = ParamaterType.String;
        }

        /// <summary>
        /// When v is omitted, Default and Value both start as the empty string, while the
        /// parameterless constructor leaves them null.
        /// </summary>
        public PString(string n, string v = "")
        {
            name = n;
            Default = v;
            Value = v;
            type = ParamaterType.String;
        }

        [XmlIgnore]
        public string Default { get => dfault; set => dfault = value; }

        [XmlIgnore]
        public string Filter { get => filter; set => filter = value; }

        [XmlAttribute]
        public string Value { get => store; set => store = value; }

        [XmlIgnore]
        public OpenDialogType Type
        {
            get => type1;
            set => type1 = value;
        }

        public object Clone() => MemberwiseClone();

        public override string ToString() => Name + ": " + Value;

        public override string O() => $"{GetType().Name}(\"{Value}\")";

    }
}
