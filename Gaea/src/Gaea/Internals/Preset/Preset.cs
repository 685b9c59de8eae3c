using System;
using System.Xml.Serialization;
using Gaea.Engine.Core.Parameters;
using Gaea;
using Gaea.Internals.Preset;

namespace Gaea.Internals.Preset
{
    /// <summary>
    /// Preset for an inidividual nodes settigns
    /// </summary>
    [Serializable]
    public class Preset
    {
        /// <summary>
        /// Backing fields; the public properties get and set them directly, with no checks.
        /// </summary>
        string applicabletype;
        string name;
        string description;
        /// <summary>
        /// Exposed as Paramaters; that is the name XmlSerializer writes as the element name.
        /// </summary>
        ParamList spots;
        PresetType presetType;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; every field starts as null or
        /// its default value.
        /// </summary>
        public Preset()
        {
        }
         
        /// <summary>
        /// Gets or sets the type of the applicable.
        /// </summary>
        /// <value>The type of the applicable.</value>
        [XmlAttribute()]
        public string ApplicableType
        {
            get { return applicabletype; }
            set { applicabletype = value; }
        }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [XmlAttribute()]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        [XmlAttribute()]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        /// <summary>
        /// Gets or sets the spots.
        /// </summary>
        /// <value>The spots.</value>
        public ParamList Paramaters
        {
            get { return spots; }
            set { spots = value; }
        }
        /// <summary>
        /// Gets or sets the type of the preset.
        /// </summary>
        /// <value>The type of the preset.</value>
        public PresetType PresetType
        {
            get { return presetType; }
            set { presetType = value; }
        }
    }
}
