/*
 * Wraps a preset together with the type it belongs to. LoadAllPresets first reads this wrapper
 * from a file, then uses PresetT to pick the serializer for the concrete preset the file holds.
 */
using Gaea.Engine.Core.PropertyFramework;
using System;
using System.Xml.Serialization;

namespace Gaea.Services.Preset
{
    public class PresetType
    {
        private string applicableType;
        private Type _presetT;
        private Preset preset;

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
        /// XmlIgnore means XmlSerializer neither writes nor reads this value as XML.
        /// </summary>
        [XmlIgnore]
        public Type PresetT
        {
            get
            {
                return _presetT;
            }
            set
            {
                _presetT = value;
            }
        }

        [NodePropertyLink("PresetT")]
        public Preset Preset
        {
            get
            {
                return preset;
            }
            set
            {
                preset = value;
            }
        }
    }
}
