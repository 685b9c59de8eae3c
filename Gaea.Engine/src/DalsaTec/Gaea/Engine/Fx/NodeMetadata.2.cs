/*
 * Captures a descriptive snapshot of a node type for lookup and creation: names, search terms,
 * category, icon, usage count and capability flags. One constructor reads these from attributes on
 * a built-in node's class through AttributeHelper; the other fills them from a MacroMetadata
 * record and fixed macro values. Both keep the node passed in and its runtime type, and Create
 * later makes a fresh instance of that type.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Utilities;
using System;
using System.Linq;
using System.Reflection.Emit;

namespace DalsaTec.Gaea.Engine.Fx
{
    public class NodeMetadata
    {
        // Default constructor
        public NodeMetadata(Node node)
        {
            Type = node.GetType();
            Name = Type.Name;
            Description = null;

            // Nodes without a Keywords attribute get a single empty keyword, and those without a
            // ShortCode attribute an empty code.
            Keywords = ((KeywordsAttribute)AttributeHelper.GetAttribute(node, typeof(KeywordsAttribute)))?.Keywords ?? new string[1] { string.Empty };
            ShortCode = ((ShortCodeAttribute)AttributeHelper.GetAttribute(node, typeof(ShortCodeAttribute)))?.Codes ?? String.Empty;
            // Keeps the initial shortcode, since ShortCode stays settable afterwards.
            OriginalShortcode = ShortCode;
            // Family, Toolbox and Classification are read without a null fallback, unlike the
            // neighbouring attributes, so the node class is expected to carry all three.
            Family = ((FamilyAttribute)AttributeHelper.GetAttribute(node, typeof(FamilyAttribute))).Family;
            Toolbox = ((ToolboxAttribute)AttributeHelper.GetAttribute(node, typeof(ToolboxAttribute))).Category;
            Classification = ((ClassificationAttribute)AttributeHelper.GetAttribute(node, typeof(ClassificationAttribute))).Classification;
            // Usage statistics are only looked up for shortcodes longer than one character; all
            // others, including empty ones, count as 0.
            Usage = ShortCode is { Length: > 1 } ? UsageStatistics.GetNodeUsage(Name) : 0;
            // Without an Icon attribute the path is built from the lower-cased Toolbox name.
            FamilyIcon = ((IconAttribute)AttributeHelper.GetAttribute(node, typeof(IconAttribute)))?.Icon ?? $"/Gaea.UI;component/Images/Applications_Desktop/Icons/tiny_{Toolbox.ToString().ToLower()}";

            _instance = node;

            HasCustomColorization = AttributeHelper.GetAttribute(node, typeof(CustomColorizationAttribute)) != null;
            HasCustomUnderlay = AttributeHelper.GetAttribute(node, typeof(CustomUnderlayAttribute)) != null;

            // Keywords are concatenated with no separator, so words split apart only where a
            // keyword itself contains spaces; the lower-cased node name is then removed. For a
            // node named Erosion with the keyword "erosion rain", SearchString is that text and
            // SearchWords becomes an empty entry followed by "rain".
            SearchString = string.Join("", Keywords);
            SearchWords = SearchString.ToLower().Replace(Name.ToLower(), string.Empty).Split(' ');

            // Check attributes
            var ccl = AttributeHelper.GetAttribute(node, typeof(CanCreatePortsAttribute)) as CanCreatePortsAttribute;
            // CanCreatePorts is true exactly when the attribute is present, and MaxPorts falls
            // back to 0 without it.
            CanCreatePorts = ccl != null;
            MaxPorts = ccl?.MaxPorts ?? 0;
            AccumulationType = ((AccumulatorAttribute)AttributeHelper.GetAttribute(node, typeof(AccumulatorAttribute)))?.Type;
            UsesAccumulation = AttributeHelper.GetAttribute(node, typeof(UsesAccumulationAttribute)) != null;
            OrderedPorts = AttributeHelper.GetAttribute(node, typeof(OrderedPortsAttribute)) != null;
            RequiresBaking = AttributeHelper.GetAttribute(node, typeof(RequiresBakingAttribute)) != null;
            PreventPurge = AttributeHelper.GetAttribute(node, typeof(PreventPurgeAttribute)) != null;

            // Booleans
            IsHidden = AttributeHelper.GetAttribute(node, typeof(HiddenAttribute)) != null;
            Newness = ((NewAttribute)AttributeHelper.GetAttribute(node, typeof(NewAttribute)))?.Newness ?? NewNodeType.None;
            GizmoType = ((GizmoAttribute)AttributeHelper.GetAttribute(node, typeof(GizmoAttribute)))?.Type ?? GizmoType.None;
            Directives = ((DirectivesAttribute)AttributeHelper.GetAttribute(node, typeof(DirectivesAttribute)))?.Directives ?? Array.Empty<string>();
        }

        // Constructor for macro loading
        public NodeMetadata(Node node, MacroMetadata mm, string shortcode = "")
        {
            Type = node.GetType();
            // Macros use MacroMetadata.Id, the author and name joined by a slash, as their name,
            // and the author as their family.
            Name = mm.Id;
            Description = mm.Description;

            Keywords = new string[1] { string.Empty };
            ShortCode = shortcode;
            OriginalShortcode = shortcode;
            Family = mm.Author;
            Toolbox = NodeCategory.Macro;
            Classification = Classification.Both;
            Usage = UsageStatistics.GetNodeUsage(Name);
            _instance = node;
            FamilyIcon = "/Gaea.UI;component/Images/Applications_Desktop/Icons/tiny_macro.png";

            HasCustomColorization = false;
            HasCustomUnderlay = false;

            SearchString = string.Join("", Keywords);
            // Keywords is a single empty string here, so SearchWords ends up as one empty entry.
            SearchWords = SearchString.ToLower().Split(' ');

            // Check attributes
            CanCreatePorts = false;
            MaxPorts = 0;
            UsesAccumulation = false;
            OrderedPorts = false;
            RequiresBaking = false;
            PreventPurge = false;

            // Booleans
            IsHidden = false;
            // Gizmo and underlay handling are the only values still read from attributes of the
            // node class; Directives, Newness and AccumulationType are not assigned here, so
            // Directives is null for macros.
            GizmoType = ((GizmoAttribute)AttributeHelper.GetAttribute(node, typeof(GizmoAttribute)))?.Type ?? GizmoType.None;
            UnderlayHandling = ((UnderlayAttribute)AttributeHelper.GetAttribute(node, typeof(UnderlayAttribute)))?.Handling ?? UnderlayHandling.None;


        }

        public int MaxPorts { get; }
        public GizmoType GizmoType { get; }
        public NewNodeType Newness { get; }
        public bool IsHidden { get; }
        [JsonIgnore]
        internal Node Instance => _instance;
        private readonly Node _instance;
        public string Name { get; }
        public string Description { get; set; }

        [JsonIgnore]
        public Type Type { get; }
        public string Family { get; }
        public string FamilyIcon { get; set; }
        public NodeCategory Toolbox { get; }
        public Classification Classification { get; }
        public string[] Keywords { get; }
        public string ShortCode { get; set; }
        public int Usage { get; set; }
        [JsonIgnore]
        public SnapIn[] SnapIns { get; set; }

        public string SearchString { get; }
        public string[] SearchWords { get; }
        public string[] Directives { get; }

        public bool RequiresBaking { get; }
        public bool UsesAccumulation { get; }
        public AccummulationType? AccumulationType { get; set; }
        public bool HasCustomColorization { get; }
        public bool HasCustomUnderlay { get; }
        public UnderlayHandling UnderlayHandling { get; }
        public bool CanCreatePorts { get; }
        public bool OrderedPorts { get; }
        public bool PreventPurge { get; }

        /// <summary>
        /// Makes a new node of the stored runtime type through its parameterless constructor,
        /// separate from the instance captured at construction; for macro metadata this is the type
        /// of the node passed to the macro constructor.
        /// </summary>
        public Node Create()
        {
            return Activator.CreateInstance(Type) as Node;
        }

        public string OriginalShortcode { get; }
    }
}
