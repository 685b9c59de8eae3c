/*
 * Holds one named parameter preset as an XmlSerializer data object. The name, description and
 * applicable type are written as XML attributes and the parameter list as a child element, while
 * the node Type is kept only in memory.
 */
using Gaea.Engine.Core.Data;
using Gaea.Engine.Core.Parameters;
using System;
using System.Xml.Serialization;

namespace Gaea.Services.Preset
{
    [Serializable]
    public class Preset
    {
        private string applicableType;
        private Type nodeType;
        private string name;
        private string description;
        private ParamList paramaters;
        private PresetType presetType;

        public Preset()
        {
        }

        [XmlAttribute]
        public string ApplicableType
        {
            get
            {
                return applicableType;
            }
            set
            {
                applicableType = value;
            }
        }

        /// <summary>
        /// XmlIgnore keeps this out of preset files, so a Preset read by XmlSerializer has a null
        /// NodeType until code sets it.
        /// </summary>
        [XmlIgnore]
        public Type NodeType
        {
            get
            {
                return nodeType;
            }
            set
            {
                nodeType = value;
            }
        }

        [XmlAttribute]
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        [XmlAttribute]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// May come back null from deserialization. LoadAllPresets replaces a null list with an
        /// empty ParamList.
        /// </summary>
        public ParamList Paramaters
        {
            get
            {
                return paramaters;
            }
            set
            {
                paramaters = value;
            }
        }

        public PresetType PresetType
        {
            get => presetType;
            set => presetType = value;
        }
    }
}
