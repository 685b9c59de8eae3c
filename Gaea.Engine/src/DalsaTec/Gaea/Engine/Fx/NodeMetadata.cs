/*
 * Builds a description of a node type by reading the attributes on a node instance. It covers
 * name, family, toolbox, classification, keywords, shortcode, icon, port abilities, accumulation,
 * baking, purge and visibility flags, gizmo and directives. A second constructor describes a macro
 * instead: it takes the name, description and family from MacroMetadata and fixes most flags to
 * false or zero. Most values are set once in a constructor; Description, FamilyIcon, ShortCode,
 * Usage, SnapIns and AccumulationType stay writable afterwards. Create makes fresh nodes of the
 * described type.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// Metadata for a node
	/// </summary>
	public class NodeMetadata
	{
		
		private readonly int _maxPorts;

		private readonly GizmoType _gizmoType;

		/// <summary>
		/// Control limit
		/// </summary>
		public int MaxPorts
		{
			// Zero when the node type has no CanCreatePortsAttribute.
			get => _maxPorts;
		}

		/// <summary>
		/// Recommended viewport gizmo
		/// </summary>
		public GizmoType GizmoType
		{
			get => _gizmoType;
        }


		private readonly NewNodeType _newness;

		private readonly bool _isHidden;

		/// <summary>
		/// Node's newness
		/// </summary>
		public NewNodeType Newness
		{
			get => _newness;
        }

		/// <summary>
		/// True if this is hidden at all times
		/// </summary>
		public bool IsHidden
		{
			get => _isHidden;
        }

		private readonly Node _instance;

		private readonly string _name;

		private string _description;

		private readonly Type _type;

		private readonly string _family;

		private string _familyIcon;

		private readonly NodeCategory _toolbox;

		private readonly Classification _classification;

		private readonly string[] _keywords;

		private string _shortCode;

		private int _usage;

		private SnapIn[] _snapIns;

		private readonly string _searchString;

		private readonly string[] _searchWords;

		private readonly string[] _directives;

		private readonly bool _requiresBaking;

		private readonly bool _usesAccumulation;

		private AccummulationType? _accumulationType;

		private readonly bool _hasCustomColorization;

		private readonly bool _hasCustomUnderlay;

		private readonly UnderlayHandling _underlayHandling;

		private readonly bool _canCreatePorts;

		private readonly bool _orderedPorts;

		private readonly bool _preventPurge;

		private readonly string _originalShortcode;

		/// <summary>
		/// This node's Fx instance
		/// </summary>
		[JsonIgnore]
		internal Node Instance
		{
			// The node the metadata was read from; Create returns new instances rather than this
			// one.
			get => _instance;
        }

		/// <summary>
		/// Name of node
		/// </summary>
		public string Name
		{
			get => _name;
        }

		/// <summary>
		/// A description of the node
		/// </summary>
		public string Description
		{
			get => _description;
            set => _description = value;
        }

		/// <summary>
		/// Type of node
		/// </summary>
		[JsonIgnore]
		public Type Type
		{
			get => _type;
        }

		/// <summary>
		/// Family of how node is filtered in Gaea
		/// </summary>
		public string Family
		{
			get => _family;
        }

		/// <summary>
		/// Family icon name; ie Operation.svg
		/// </summary>
		public string FamilyIcon
		{
			get => _familyIcon;
            set => _familyIcon = value;
        }

		/// <summary>
		/// The toolbox this node is categorized under
		/// </summary>
		public NodeCategory Toolbox
		{
			get => _toolbox;
        }

		/// <summary>
		/// The classification this node is in
		/// </summary>
		public Classification Classification
		{
			get => _classification;
        }

		/// <summary>
		/// Keywords
		/// </summary>
		public string[] Keywords
		{
			get => _keywords;
        }

		/// <summary>
		/// The shortcode for quick selection of node
		/// </summary>
		public string ShortCode
		{
			get => _shortCode;
            set => _shortCode = value;
        }

		/// <summary>
		/// Usage counter to track things that are new or commonly used
		/// </summary>
		public int Usage
		{
			get => _usage;
            set => _usage = value;
        }

		/// <summary>
		/// This nodes snapin collection if it has one defined
		/// </summary>
		[JsonIgnore]
		public SnapIn[] SnapIns
		{
			// Neither constructor fills this, so it stays null until assigned.
			get => _snapIns;
            set => _snapIns = value;
        }

		/// <summary>
		/// Search string
		/// </summary>
		public string SearchString
		{
			get => _searchString;
        }

		/// <summary>
		/// The search words array that composes search words from search string
		/// </summary>
		public string[] SearchWords
		{
			get => _searchWords;
        }

		/// <summary>
		/// The colorization directive words
		/// </summary>
		public string[] Directives
		{
			get => _directives;
        }

		/// <summary>
		/// True if this node requires its baking
		/// </summary>
		public bool RequiresBaking
		{
			get => _requiresBaking;
        }

		/// <summary>
		/// True if this node uses accumulations
		/// </summary>
		public bool UsesAccumulation
		{
			get => _usesAccumulation;
        }

		/// <summary>
		/// The type of accumulation, can be none
		/// </summary>
		public AccummulationType? AccumulationType
		{
			get => _accumulationType;
            set => _accumulationType = value;
        }

		/// <summary>
		/// True if this node handles its own colorization
		/// </summary>
		public bool HasCustomColorization
		{
			get => _hasCustomColorization;
        }

		/// <summary>
		/// True if this node handles its own underlay rendering in nodegraph. (nodes with underlay attribute)
		/// </summary>
		public bool HasCustomUnderlay
		{
			get => _hasCustomUnderlay;
        }

		/// <summary>
		/// Control how to render underlay (with underlay attribute)
		/// </summary>
		public UnderlayHandling UnderlayHandling
		{
			get => _underlayHandling;
        }

		/// <summary>
		/// True if this node can create extra ports
		/// </summary>
		public bool CanCreatePorts
		{
			get => _canCreatePorts;
        }

		/// <summary>
		/// True if this node's ports are meant to be kept in order
		/// </summary>
		public bool OrderedPorts
		{
			get => _orderedPorts;
        }

		/// <summary>
		/// True if the node process function result should not get get removed by the Purger
		/// </summary>
		public bool PreventPurge
		{
			get => _preventPurge;
        }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="node">The Node to generate metadata from</param>
		public NodeMetadata(Node node)
		{
			
			_type = node.GetType();
			_name = Type.Name;
			Description = null;
			// Without KeywordsAttribute the keywords are a single empty string, so the joined
			// search string below is empty.
			_keywords = (AttributeHelper.GetAttribute(node, typeof(KeywordsAttribute)) as KeywordsAttribute)?.Keywords ?? new string[1]
				{
					string.Empty
				};
			ShortCode = (AttributeHelper.GetAttribute(node, typeof(ShortCodeAttribute)) as ShortCodeAttribute)?.Codes ?? string.Empty;
			// The shortcode read at construction is kept separately because ShortCode can be
			// reassigned later.
			_originalShortcode = ShortCode;
			// FamilyAttribute, ToolboxAttribute and ClassificationAttribute are required: the
			// result of each as cast is dereferenced directly, so a node type that lacks any of
			// them throws NullReferenceException.
			_family = (AttributeHelper.GetAttribute(node, typeof(FamilyAttribute)) as FamilyAttribute).Family;
			_toolbox = (AttributeHelper.GetAttribute(node, typeof(ToolboxAttribute)) as ToolboxAttribute).Category;
			_classification = (AttributeHelper.GetAttribute(node, typeof(ClassificationAttribute)) as ClassificationAttribute).Classification;
			// Usage statistics are looked up only for nodes that have a shortcode; all others get
			// 0.
			Usage = ((!string.IsNullOrEmpty(ShortCode)) ? UsageStatistics.GetNodeUsage(Name) : 0);
			FamilyIcon = (AttributeHelper.GetAttribute(node, typeof(IconAttribute)) as IconAttribute)?.Icon;
			if (FamilyIcon == null)
			{
				// Without IconAttribute the path is built from the lowercased toolbox enum name,
				// with no file extension added.
				FamilyIcon = "images/families/" + Toolbox.ToString().ToLower();
			}
			_instance = node;
			_hasCustomColorization = AttributeHelper.GetAttribute(node, typeof(CustomColorizationAttribute)) != null;
			_hasCustomUnderlay = AttributeHelper.GetAttribute(node, typeof(CustomUnderlayAttribute)) != null;
			_searchString = string.Join("", Keywords);
			// Keywords are joined with no separator, lowercased, stripped of every occurrence of
			// the lowercased type name and split on spaces, keeping empty entries. Example:
			// keywords {"Erosion rock wear"} on type Erosion give ["", "rock", "wear"].
			_searchWords = SearchString.ToLower().Replace(Name.ToLower(), string.Empty).Split(new char[1] { ' ' }, StringSplitOptions.None);
			CanCreatePortsAttribute canPortsAttributes = AttributeHelper.GetAttribute(node, typeof(CanCreatePortsAttribute)) as CanCreatePortsAttribute;
			// Presence of the attribute alone enables port creation; MaxPorts comes from the same
			// attribute.
			_canCreatePorts = canPortsAttributes != null;
			_maxPorts = canPortsAttributes?.MaxPorts ?? 0;
			// Null when the node has no AccumulatorAttribute, which is why the property is
			// nullable.
			AccumulationType = (AttributeHelper.GetAttribute(node, typeof(AccumulatorAttribute)) as AccumulatorAttribute)?.Type;
			_usesAccumulation = AttributeHelper.GetAttribute(node, typeof(UsesAccumulationAttribute)) != null;
			_orderedPorts = AttributeHelper.GetAttribute(node, typeof(OrderedPortsAttribute)) != null;
			_requiresBaking = AttributeHelper.GetAttribute(node, typeof(RequiresBakingAttribute)) != null;
			_preventPurge = AttributeHelper.GetAttribute(node, typeof(PreventPurgeAttribute)) != null;
			_isHidden = AttributeHelper.GetAttribute(node, typeof(HiddenAttribute)) != null;
			// Nodes without NewAttribute count as NotNew, without GizmoAttribute get
			// GizmoType.None, and without DirectivesAttribute get an empty array rather than null.
			_newness = (AttributeHelper.GetAttribute(node, typeof(NewAttribute)) as NewAttribute)?.Newness ?? NewNodeType.NotNew;
			_gizmoType = ((GizmoAttribute)AttributeHelper.GetAttribute(node, typeof(GizmoAttribute)))?.Type ?? GizmoType.None;
			_directives = ((DirectivesAttribute)AttributeHelper.GetAttribute(node, typeof(DirectivesAttribute)))?.Directives ?? Array.Empty<string>();
		}

		/// <summary>
		/// Constructor for Macro
		/// </summary>
		/// <param name="node">The Node to generate metadata from</param>
		/// <param name="mm">The MacroMetadata object</param>
		/// <param name="shortcode">Node will be created with this shortcode</param>
		public NodeMetadata(Node node, MacroMetadata mm, string shortcode = "") {
			_type = node.GetType();
			// Macro nodes are named by MacroMetadata.Id, which is author and name joined by a dot,
			// and the author also serves as the family.
			_name = mm.Id;
			Description = mm.Description;
			_keywords = new string[1] { string.Empty };
			ShortCode = shortcode;
			_originalShortcode = shortcode;
			_family = mm.Author;
			_toolbox = NodeCategory.Macro;
			_classification = Classification.Macro;
			// Unlike the node constructor, this looks up usage even when the shortcode is empty.
			Usage = UsageStatistics.GetNodeUsage(Name);
			_instance = node;
			FamilyIcon = "images/families/operation";
			_hasCustomColorization = false;
			_hasCustomUnderlay = false;
			_searchString = string.Join("", Keywords);
			// The keywords are fixed to one empty string, so this always yields a single empty
			// search word.
			_searchWords = SearchString.ToLower().Split(new char[1] { ' ' }, StringSplitOptions.None);
			_canCreatePorts = false;
			_maxPorts = 0;
			_usesAccumulation = false;
			_orderedPorts = false;
			_requiresBaking = false;
			_preventPurge = false;
			_isHidden = false;
			// Only underlay handling and gizmo type are read from the node's attributes for a
			// macro; the other flags above are fixed.
			_underlayHandling = (AttributeHelper.GetAttribute(node, typeof(UnderlayAttribute)) as UnderlayAttribute)?.Handling ?? UnderlayHandling.None;
			_gizmoType = ((GizmoAttribute)AttributeHelper.GetAttribute(node, typeof(GizmoAttribute)))?.Type ?? GizmoType.None;
		}

        /// <summary>
        /// Create and return instance of node type
        /// </summary>
        /// <returns></returns>
        public Node Create()
		{
			// Activator.CreateInstance needs a public parameterless constructor and throws
			// MissingMethodException without one. For a macro, the type is the runtime type of the
			// node that was passed in, not anything held by MacroMetadata.
			return Activator.CreateInstance(Type) as Node;
		}

		/// <summary>
		/// Original shortcode never gets set, only create from
		/// </summary>
		public string OriginalShortcode => _originalShortcode;
	}
}
