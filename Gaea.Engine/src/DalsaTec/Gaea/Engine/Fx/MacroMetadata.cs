/*
 * Holds the descriptive data of a macro: its name, author, link, description, versions, source,
 * search text and the names of the macros it depends on. It is built either empty with default
 * versions or from a key/value dictionary. Id combines author and name, and NodeMetadata uses it
 * as the name of a macro node.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// Serve metadata for a macro
	/// </summary>
	[Serializable]
	public class MacroMetadata
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public MacroMetadata() {
            Version = "1.0.0";
            Source = "";
            GaeaVersion = "1.0.0";
            DependentMacros = new List<string>();
        }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name"></param>
		/// <param name="metadata">Key/Value pair metadata</param>
		public MacroMetadata(string name, Dictionary<string, string> metadata)
		{
            Version = "1.0.0";
            Source = "";
            GaeaVersion = "1.0.0";
            DependentMacros = new List<string>();
            Name = name;
			// Description, Author, URL and Source must be present in the dictionary, because
			// indexing a missing key throws KeyNotFoundException; only ShortCode is optional, and
			// it becomes an empty string when absent.
			Description = metadata["Description"];
			Author = metadata["Author"];
			URL = metadata["URL"];
			Source = metadata["Source"];
			string shortcode = metadata.ContainsKey("ShortCode") ? metadata["ShortCode"] : "";
			// GaeaVersion is taken from BuildInfo.VersionBuild rather than from the dictionary,
			// while Version keeps its 1.0.0 default.
			GaeaVersion = BuildInfo.VersionBuild;
			// With no ShortCode the search string ends in a trailing space, e.g. name Dunes gives
			// "Dunes ".
			SearchString = Name + " " + shortcode;
		}

		/// <summary>
		/// Keys of the dictionary the second constructor reads
		/// </summary>
		public const string MetadataDescription = "Description";
		public const string MetadataAuthor = "Author";
		public const string MetadataURL = "URL";
		public const string MetadataVersion = "Version";
		public const string MetadataSource = "Source";

		/// <summary>
		/// Writes this metadata to a JSON file
		/// </summary>
		public void ToJson(string path) => FileUtils.WriteJsonFile(path, this);

		/// <summary>
		/// Id
		/// </summary>
		public string Id {
            // Joins author and name with a dot, e.g. author X and name Dunes give "X.Dunes".
            get => Author + "." + Name;
        }
		
		private string _name;

		private string _author;

		private string _url;

		private string _version;

		private string _source;

		private string _gaeaVersion;

		private string _description;

		private string _searchString;

		private List<string> _dependentMacros;

		/// <summary>
		/// Name of macro
		/// </summary>
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// Author of macro
		/// </summary>
		public string Author
		{
			get => _author;
            set => _author = value;
        }

		/// <summary>
		/// URL
		/// </summary>
		public string URL
		{
			get => _url;
            set => _url = value;
        }

		/// <summary>
		/// Version
		/// </summary>
		public string Version
		{
			get => _version;
            set => _version = value;
        }

		/// <summary>
		/// Source
		/// </summary>
		public string Source
		{
			get => _source;
            set => _source = value;
        }

		/// <summary>
		/// String object
		/// </summary>
		[JsonIgnore]
		public Version VersionObject => System.Version.Parse(Version);

        /// <summary>
        /// Gaea version of this macro
        /// </summary>
        public string GaeaVersion
		{
			get => _gaeaVersion;
            set => _gaeaVersion = value;
        }

		/// <summary>
		/// String object
		/// </summary>
		[JsonIgnore]
		public Version GaeaVersionObject => System.Version.Parse(GaeaVersion);

        /// <summary>
        /// Description of macro
        /// </summary>
        public string Description
		{
			get => _description;
            set => _description = value;
        }

		/// <summary>
		/// Filtering metadata
		/// </summary>
		public string SearchString
		{
			get => _searchString;
            set => _searchString = value;
        }

		/// <summary>
		/// Dependent macros that are enveloped within this metadata holder
		/// </summary>
		public List<string> DependentMacros
		{
			// Both constructors start this as an empty list, so it is only null if a null list is
			// assigned.
			get => _dependentMacros;
            set => _dependentMacros = value;
        }
	}
}
