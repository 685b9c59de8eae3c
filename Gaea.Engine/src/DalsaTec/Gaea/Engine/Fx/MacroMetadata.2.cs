using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using DalsaTec.Gaea.Engine.Utilities;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Metadata for Gaea macros
    /// </summary>
    [Serializable]
    public class MacroMetadata
    {
        #region Constructors
        public MacroMetadata() { }
        public MacroMetadata(string name, Dictionary<string, string> metadata)
        {
            Name = name;
            // Description, Author, URL and Source must all be present as keys, or the indexer
            // throws KeyNotFoundException.
            Description = metadata[nameof(Description)];
            Author = metadata[nameof(Author)];
            URL = metadata[nameof(URL)];
            Source = metadata[nameof(Source)];
            // DependentMacros is optional here and only feeds the search text; the DependentMacros
            // list itself is not filled from it.
            var dependentMacros = metadata.ContainsKey(nameof(DependentMacros)) ? metadata[nameof(DependentMacros)] : "";

            // Stamps the running build's major.minor version, replacing the default initializer.
            GaeaVersion = BuildInfo.VersionMajorMinor;
            // Two spaces separate the name from the dependency text, e.g. "Rivers  Erosion".
            SearchString = $"{Name}  {dependentMacros}";
        }
        #endregion

        // The long form of the id (author/name)
        public string Id => $"{Author}/{Name}";

        // The name of the node
        public string Name { get; set; }

        // Author of the macro
        public string Author { get; set; }

        // A URL associated with the macro (e.g. the author's website)
        public string URL { get; set; }

        // Version for the node
        public string Version { get; set; } = Assets.Version;

        public string Source { get; set; } = "";
        /// <summary>
        /// VersionObject throws if Version is not a parsable version string.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Version VersionObject => System.Version.Parse(Version);
        // The version of Gaea the node was created with
        public string GaeaVersion { get; set; } = Gaea.Engine.Assets.Version;
        [Newtonsoft.Json.JsonIgnore]
        public Version GaeaVersionObject => System.Version.Parse(GaeaVersion);

        // Description for the node
        public string Description { get; set; }

        // A string combining description, author, and other values that was used for search before the search words array
        public string SearchString { get; set; }

        /// <summary>
        /// A list of any macros that this particular macro depends upon.
        /// </summary>
        public List<string> DependentMacros { get; set; } = new List<string>();
    }
}
