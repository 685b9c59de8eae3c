/*
 * Declares the metadata attributes that tag node classes, their properties and command methods for
 * the editor and the engine. None of them acts on its own: they only carry values for whatever
 * code inspects types and members by reflection. Each attribute keeps its constructor arguments in
 * private fields and exposes them through properties. Most of those properties are settable, so
 * values can also be given as named arguments in the attribute syntax. AttributeUsage on each type
 * limits where it may be placed, and the compiler rejects other targets. The only logic is in
 * ParameterAttribute, which fills defaults per constructor overload, caps icon-string parameters
 * and classifies unbindable parameter types.
 */
using System;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// Property is only shown on dev mode, not user mode
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DevAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DevAttribute()
		{
		}
	}

	/// <summary>
	/// Class or property is always hidden, even in dev mode
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class HiddenAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public HiddenAttribute()
		{
		}
	}

	/// <summary>
	/// Defines the snap input(s) that this node supports
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CanSnapAttribute : Attribute
	{
		/// <summary>
		/// Stores the caller's array reference without copying it.
		/// </summary>
		private string[] snaps;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="snaps"></param>
		public CanSnapAttribute(params string[] snaps)
		{
			// Called with no arguments, the params array arrives empty rather than null, so
			// SnapIns is null only when null is passed explicitly.
			this.snaps = snaps;
		}

		/// <summary>
		/// The list of supported snap-in names
		/// </summary>
		public string[] SnapIns
		{
			get
			{
				return snaps;
			}
			set
			{
				snaps = value;
			}
		}
	}

	/// <summary>
	/// Defines the classification of a node
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ClassificationAttribute : Attribute
	{
		private Classification classification;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="classification">The specified classification</param>
		public ClassificationAttribute(Classification classification)
		{
			// The classification is stored as given, and the setter can replace it after
			// construction.
			this.classification = classification;
		}

		/// <summary>
		/// The node's specified classification
		/// </summary>
		public Classification Classification
		{
			get
			{
				return classification;
			}
			set
			{
				classification = value;
			}
		}
	}

	/// <summary>
	/// Attributes a dynamic control function you can trigger on a custom control node or parameter
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CommandAttribute : Attribute
	{
		/// <summary>
		/// Name, description and icon are stored as given; none is checked for null or empty here.
		/// </summary>
		private string name;
		private string description;
		private string icon;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the method to manifest as the button's text</param>
		/// <param name="description">The method's description to manifest as the button's tooltip</param>
		/// <param name="icon">The icon to use for the command</param>
		public CommandAttribute(string name, string description, string icon)
		{
			this.name = name;
			this.description = description;
			this.icon = icon;
		}

		/// <summary>
		/// The name of the method to manifest as the button's text
		/// </summary>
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

		/// <summary>
		/// The method's description to manifest as the button's tooltip
		/// </summary>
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
		/// The icon to use for the command
		/// </summary>
		public string Icon
		{
			get
			{
				return icon;
			}
			set
			{
				icon = value;
			}
		}
	}

	/// <summary>
	/// Marks a node as having custom colorization
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CustomColorizationAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public CustomColorizationAttribute()
		{
		}
	}

	/// <summary>
	/// Marks a node as having a custom underlay
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CustomUnderlayAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public CustomUnderlayAttribute()
		{
		}
	}

	/// <summary>
	/// Defines a set of reserved editor controls
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CustomEditorAttribute : Attribute
	{
		/// <summary>
		/// Kept as one unparsed string; nothing here splits or validates the combination.
		/// </summary>
		private string editor;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="editor">The combo string of reserved editors</param>
		public CustomEditorAttribute(string editor)
		{
			this.editor = editor;
		}

		/// <summary>
		/// The combo string of reserved editors
		/// </summary>
		public string Editor
		{
			get
			{
				return editor;
			}
			set
			{
				editor = value;
			}
		}
	}

	/// <summary>
	/// Class defines what family it belongs to
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class FamilyAttribute : Attribute
	{
		private string family;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="family">The family name</param>
		public FamilyAttribute(string family)
		{
			// The family name is stored exactly as written at the attribute site, with no
			// normalization.
			this.family = family;
		}

		/// <summary>
		/// The family name
		/// </summary>
		public string Family
		{
			get
			{
				return family;
			}
			set
			{
				family = value;
			}
		}
	}

	/// <summary>
	/// Class is flagged as "new"
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class NewAttribute : Attribute
	{
		private NewNodeType newness;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="newness">Newness classification</param>
		public NewAttribute(NewNodeType newness=NewNodeType.New)
		{
			// Writing [New] with no arguments stores NewNodeType.New through the optional
			// parameter.
			this.newness = newness;
		}

		/// <summary>
		/// The newness classification
		/// </summary>
		public NewNodeType Newness
		{
			get
			{
				return newness;
			}
			set
			{
				newness = value;
			}
		}
	}

	/// <summary>
	/// Class or property name
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class NameAttribute : Attribute
	{
		private string name;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name</param>
		public NameAttribute(string name)
		{
			// The name is stored exactly as given; AttributeTargets.All lets the same attribute
			// label classes and properties alike.
			this.name = name;
		}

		/// <summary>
		/// The name
		/// </summary>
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
	}

	/// <summary>
	/// Property icon
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public sealed class IconAttribute : Attribute
	{
		private string icon;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="icon">The URL to the icon graphic</param>
		public IconAttribute(string icon)
		{
			// The icon string is kept as given and is not checked or resolved here.
			this.icon = icon;
		}

		/// <summary>
		/// The URL to the icon graphic
		/// </summary>
		public string Icon
		{
			get
			{
				return icon;
			}
			set
			{
				icon = value;
			}
		}
	}

	/// <summary>
	/// Marks a class or property as a preview
	/// </summary>
	[AttributeUsage(AttributeTargets.All, Inherited = false)]
	public sealed class PreviewAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public PreviewAttribute()
		{
		}
	}

	/// <summary>
	/// Class-only attribute carrying an AccummulationType chosen at the attribute site and
	/// replaceable through Type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AccumulatorAttribute : Attribute
	{
		private AccummulationType type;

		public AccumulatorAttribute(AccummulationType type)
		{
			this.type = type;
		}

		public AccummulationType Type
		{
			get { return type; }
			set { type = value; }
		}

	}

	/// <summary>
	/// Marker with no data: its presence on a node class is the whole signal, and the class-only
	/// usage makes the compiler reject it on properties or methods.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class UsesAccumulationAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public UsesAccumulationAttribute()
		{
		}
	}

	/// <summary>
	/// Class-only marker with no data; only its presence can be tested.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class WipAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public WipAttribute()
		{
		}
	}

	/// <summary>
	/// Class-only attribute carrying one GizmoType, set by the constructor and replaceable through
	/// Type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class GizmoAttribute : Attribute
	{
		private GizmoType type;

		public GizmoAttribute(GizmoType g)
		{
			type = g;
		}

		public GizmoType Type
		{
			get { return type; }
			set { type = value; }
		}
	}

	/// <summary>
	/// With no AttributeUsage of its own, it takes the base library defaults: any target, at most
	/// one instance per element, and inherited by derived classes.
	/// </summary>
	public class KeywordsAttribute : Attribute
	{
		private string[] keywords;

		/// <summary>
		/// The params form lets keywords be listed directly, as [Keywords("a", "b")] giving a
		/// two-element array; with none listed, the array is empty.
		/// </summary>
		public KeywordsAttribute(params string[] keywords)
		{
			this.keywords = keywords;
		}

		public string[] Keywords
		{
			get { return keywords; }
			set { keywords = value; }
		}
	}

	/// <summary>
	/// Node should be evaluated with order of ports taken into account
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class OrderedPortsAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public OrderedPortsAttribute()
		{
		}
	}

	/// <summary>
	/// The single char shortcode
	/// </summary>
	public class ShortCodeAttribute : Attribute
	{
		/// <summary>
		/// Like KeywordsAttribute, it has no AttributeUsage, so the default targets and single-use
		/// rule apply; the value may be one char or a longer string and its length is not checked.
		/// </summary>
		private string codes;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="codes">The shortcode char or string</param>
		public ShortCodeAttribute(string codes)
		{
			this.codes = codes;
		}

		/// <summary>
		/// The shortcode char or string
		/// </summary>
		public string Codes
		{
			get { return codes; }
			set { codes = value; }
		}
	}

	/// <summary>
	/// Class is defined as a snap-in action
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class SnapInAttribute : Attribute
	{
		/// <summary>
		/// Both values are readonly and have no setters, so they are fixed once a constructor runs
		/// and cannot be given as named arguments.
		/// </summary>
		private readonly string sname;
		private readonly string ttype;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the snap-in action</param>
		/// <param name="targeType">The node-type that is the target of the snap-in action</param>
		public SnapInAttribute(string name, string targeType)
		{
			this.sname = name;
			this.ttype = targeType;
		}

		/// <summary>
		/// The name of the snap-in action
		/// </summary>
		public string Name
		{
			get { return sname; }
		}

		/// <summary>
		/// The node-type that is the target of the snap-in action
		/// </summary>
		public string Target
		{
			// Through the one-argument constructor, [SnapIn("X")] stores Name "X" and Target
			// "Node".
			get { return ttype; }
		}

		/// <summary>
		/// Constructor, implying a target of Node
		/// </summary>
		/// <param name="name">The name of the snap-in action</param>
		public SnapInAttribute(string name) : this(name, "Node")
		{
		}
	}

	/// <summary>
	/// Class is placed in a Toolbox Category
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ToolboxAttribute : Attribute
	{
		private NodeCategory category;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="category">The node category</param>
		public ToolboxAttribute(NodeCategory category)
		{
			// The category is stored as given; the setter can replace it after construction.
			this.category = category;
		}

		/// <summary>
		/// The node category
		/// </summary>
		public NodeCategory Category
		{
			get
			{
				return category;
			}
			set
			{
				category = value;
			}
		}
	}

	/// <summary>
	/// Defines how the regular output underlaying will be handled
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class UnderlayAttribute : Attribute
	{
		private UnderlayHandling handling;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="handling">The underlay type desired</param>
		public UnderlayAttribute(UnderlayHandling handling)
		{
			// The handling value is stored as given, with no default overload.
			this.handling = handling;
		}

		/// <summary>
		/// The underlay type desired
		/// </summary>
		public UnderlayHandling Handling
		{
			get
			{
				return handling;
			}
			set
			{
				handling = value;
			}
		}
	}

	/// <summary>
	/// Class is an "official" node - not from a third party
	/// </summary>
	public class OfficialAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public OfficialAttribute()
		{
		}
	}

	/// <summary>
	/// Prevents the associated node from being purged
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PreventPurgeAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public PreventPurgeAttribute()
		{
		}
	}

	/// <summary>
	/// Property defines an advanced option that will be grouped in an expander
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class AdvancedOptionAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public AdvancedOptionAttribute()
		{
		}
	}

	/// <summary>
	/// Added for dynamic port creation connection points
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CanCreatePortsAttribute : Attribute
	{
		/// <summary>
		/// The maximum is stored as given; nothing here rejects zero or negative values or enforces
		/// the limit.
		/// </summary>
		private int max;

		public CanCreatePortsAttribute(int max)
		{
			this.max = max;
		}

		/// <summary>
		/// The max number of ports
		/// </summary>
		public int MaxPorts
		{
			get
			{
				return max;
			}
			set
			{
				max = value;
			}
		}
	}

	/// <summary>
	/// Property defines a curve to be shown on parameter panel
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CurveAttribute : Attribute
	{
		/// <summary>
		/// A public field rather than a property, so it can still be set as a named argument; the
		/// 0-1 range in the constructor's parameter description is not enforced here.
		/// </summary>
		public float Curve;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="f">The exponential curve value 0-1</param>
		public CurveAttribute(float f)
		{
			Curve = f;
		}
	}

	/// <summary>
	/// Specifies a third-party custom control for the editor
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class CustomControlAttribute : Attribute
	{
		/// <summary>
		/// Readonly and exposed through the getter-only Namespace, so the dotted namespace is fixed
		/// by the constructor and cannot be set as a named argument.
		/// </summary>
		private readonly string ns;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="qualifiedNamespace">A dotted namespace where the control resides</param>
		public CustomControlAttribute(string qualifiedNamespace)
		{
			ns= qualifiedNamespace;
		}

		public string Namespace
		{
			get
			{
				return ns;
			}
		}
	}

	/// <summary>
	/// Preparser directives that need to be added to the Shader.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DirectivesAttribute : Attribute
	{
		private string[] directives;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="directives">One or more directives</param>
		public DirectivesAttribute(params string[] directives)
		{
			// The directive strings are kept in the order given; with no arguments the array is
			// empty rather than null.
			this.directives = directives;
		}

		/// <summary>
		/// The string array of directives
		/// </summary>
		public string[] Directives
		{
			get
			{
				return directives;
			}
			set
			{
				directives = value;
			}
		}
	}

	/// <summary>
	/// Forces full regeneration when value is changed
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ForceRegenerateAttribute : Attribute
	{
		private bool soft;  // a soft regen will NOT hit all downstream nodes

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="soft">Is soft regen or not</param>
		public ForceRegenerateAttribute(bool soft=false)
		{
			// Omitting the argument gives a full regeneration, with soft false.
			this.soft = soft;
		}

		/// <summary>
		/// True if soft regen
		/// </summary>
		public bool Soft
		{
			get
			{
				return soft;
			}
			set
			{
				soft = value;
			}
		}
	}

	/// <summary>
	/// Property defines a text formatting option for display
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class TextFormatAttribute : Attribute
	{
		private bool right;
		private bool mono;
		private string brushString;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="rightAligned">True=Right</param>
		/// <param name="monospaced">True=Monospaced</param>
		/// <param name="brushString">Optional name of a custom brush</param>
		public TextFormatAttribute(bool rightAligned, bool monospaced, string brushString="")
		{
			this.right = rightAligned;
			this.mono = monospaced;
			// Alignment, spacing and brush are stored independently; any combination is allowed.
			this.brushString = brushString;
		}

		/// <summary>
		/// True=Right Alignment
		/// </summary>
		public bool IsRightAligned
		{
			get
			{
				return right;
			}
			set
			{
				right = value;
			}
		}

		/// <summary>
		/// True = Monospaced, false=proportional 
		/// </summary>
		public bool IsMonospaced
		{
			get
			{
				return mono;
			}
			set
			{
				mono = value;
			}
		}

		/// <summary>
		/// The name of a custom brush
		/// </summary>
		public string BrushString
		{
			get
			{
				return brushString;
			}
			set
			{
				brushString = value;
			}
		}
	}

	/// <summary>
	/// Property defines a named collapsable group
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class GroupAttribute : Attribute
	{
		/// <summary>
		/// Name and type are readonly and fixed at the attribute site, while the collapsed state
		/// has a setter; with only a name given, the group is Fixed and starts expanded.
		/// </summary>
		private readonly string name;
		private readonly GroupType type;
		private bool collapsed;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name to display in the bar</param>
		/// <param name="type">The heterogeneous group type</param>
		/// <param name="isCollapsed">True if bar is collapsed</param>
		public GroupAttribute(string name, GroupType type=GroupType.Fixed, bool isCollapsed=false)
		{
			this.name = name;
			this.type = type;
			this.collapsed = isCollapsed;
		}

		/// <summary>
		/// The group bar name
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// The group type
		/// </summary>
		public GroupType Type
		{
			get
			{
				return type;
			}
		}
		/// <summary>
		/// True if collapsed
		/// </summary>
		public bool IsCollapsed
		{
			get
			{
				return collapsed;
			}
			set
			{
				collapsed = value;
			}
		}
	}
	/// <summary>
	/// Property defines a super group (master group)
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SuperGroupAttribute : Attribute
	{
		private readonly string name;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The group bar name</param>
		public SuperGroupAttribute(string name)
		{
			// The super-group name is readonly, so it can only come from the constructor.
			this.name = name;
		}

		/// <summary>
		/// The group bar name
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
		}
	}

	/// <summary>
	/// Property will cause the panel to respond to the group changed event if the property value changes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class GroupToggle : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public GroupToggle()
		{
		}
	}

	/// <summary>
	/// Property is the first property in a uniform group
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class FirstUniformChild : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public FirstUniformChild()
		{
		}
	}

	/// <summary>
	/// Property is the last property in a uniform group
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class LastUniformChild : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public LastUniformChild()
		{
		}
	}

	/// <summary>
	/// Defines a parameter as the "Prime one" for the node.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class IsPrimeAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public IsPrimeAttribute()
		{
		}
	}

	/// <summary>
	/// Defines a parameter as a double-prime one for the node.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class PrimeGroup : Attribute
	{
		/// <summary>
		/// The group number defaults to 0 when the attribute is written as [PrimeGroup].
		/// </summary>
		private int group;

		/// <summary>
		/// Constructor
		/// </summary>
		public PrimeGroup(int i = 0)
		{
			group = i;
		}

		public int Group
		{
			get { return group; }
			set { group = value; }
		}
	}

	/// <summary>
	/// Defines a read-only on and off text for a bool
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class NamedToggleAttribute : Attribute
	{
		private string on;
		private string off;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="on">The string for when the bool is true</param>
		/// <param name="off">The string for when the bool is false</param>
		public NamedToggleAttribute(string on, string off)
		{
			// The labels for true and false are stored as given and can be swapped independently
			// later.
			this.on = on;
			this.off = off;
		}

		/// <summary>
		/// The string for when the bool is true
		/// </summary>
		public string On
		{
			get
			{
				return on;
			}
			set
			{
				on = value;
			}
		}

		/// <summary>
		/// The string for when the bool is false
		/// </summary>
		public string Off
		{
			get
			{
				return off;
			}
			set
			{
				off = value;
			}
		}
	}

	/// <summary>
	/// Sets a palette preset based on preset xml name
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class PalettePreset : Attribute
	{
		private string preset;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="preset">The palette xml name</param>
		public PalettePreset(string preset)
		{
			// The preset name is stored unresolved; nothing here checks that it names an existing
			// preset.
			this.preset = preset;
		}

		/// <summary>
		/// THe palette xml name
		/// </summary>
		public string Preset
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

	/// <summary>
	/// Defines a parameter in the editor
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute : Attribute
	{
		/// <summary>
		/// Holds the default in whatever form the chosen constructor produced: a boxed float, a
		/// Float2 built from two floats, an icon string, any other object, or null when no default
		/// is passed.
		/// </summary>
		private readonly object defaultRef;
		/// <summary>
		/// Min and max stay 0 in the constructors that take no range, so a parameter declared only
		/// by type reports Min 0 and Max 0 unless it is an IconString.
		/// </summary>
		private float vmin;
		private float vmax;
		/// <summary>
		/// Every constructor sets visible and enabled to true; they change only through the setters
		/// or named arguments.
		/// </summary>
		private bool visible;
		private bool enabled;
		/// <summary>
		/// Readonly, so the parameter type is fixed by the constructor; the overloads without a
		/// Parameters argument store UnTyped, except the four-float one, which stores Float2.
		/// </summary>
		private readonly Parameters type;

		/// <summary>
		/// The default has no setter, so it cannot be given as a named argument and must come
		/// through a constructor.
		/// </summary>
		public object Default
		{ get { return defaultRef; } }

		/// <summary>
		/// The minimum value in the case of Float/Float2 - controls min of UI
		/// </summary>
		public float Min
		{
			get
			{

				return vmin;
			}
			set
			{
				vmin = value;
			}
		}

		/// <summary>
		/// The maximum value in the case of Float/Float2 - controls max of UI
		/// </summary>
		public float Max
		{
			get
			{
				return vmax;
			}
			set
			{
				vmax = value;
			}
		}

		/// <summary>
		/// False if invisible on panel
		/// </summary>
		public bool IsVisible
		{
			get
			{
				return visible;
			}
			set
			{
				visible = value;
			}
		}

		/// <summary>
		/// False if grayed out on panel
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return enabled;
			}
			set
			{
				enabled = value;
			}
		}

		/// <summary>
		/// The parameter type
		/// </summary>
		public Parameters ParameterType
		{
			get
			{
				return type;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ParameterAttribute()
		{
			visible = true;
			enabled = true;
			type = Parameters.UnTyped;
		}

		/// <summary>
		/// Constructor for a float parameter
		/// </summary>
		/// <param name="defaultValue">The default value in the case of bool or string</param>
		/// <param name="min">The minimum value in the case of Float/Float2 - controls min of UI</param>
		/// <param name="max">The maximum value in the case of Float/Float2 - controls max of UI</param>
		public ParameterAttribute(float defaultValue, float min = 0, float max = 1)
		{
			visible = true;
			enabled = true;
			type = Parameters.UnTyped;

			// A float literal selects this overload over the object one, so [Parameter(0.5f)]
			// stores a boxed float with range 0 to 1; two floats such as (0.2f, 0.8f) also bind
			// here, as default 0.2 and Min 0.8, because the Float2 form needs all four.
			defaultRef = defaultValue;
			Min = min;
			Max = max;
		}
		/// <summary>
		/// Keeps the caller's Parameters value instead of forcing Float2, while still packing both
		/// defaults into a Float2; a Parameters value followed by two floats picks this over the
		/// object overload because float converts exactly.
		/// </summary>
		public ParameterAttribute(Parameters parameterType, float default1, float default2, float min = 0, float max = 1)
		{
			visible = true;
			enabled = true;
			type = parameterType;
			defaultRef = new Float2(default1, default2);

			Min = min;
			Max = max;
		}
		/// <summary>
		/// All four floats are required here; the type is always Float2 and the range has no
		/// defaults.
		/// </summary>
		public ParameterAttribute(float default1, float default2, float min, float max)
		{
			visible = true;
			enabled = true;
			type = Parameters.Float2;
			defaultRef = new Float2(default1, default2);

			Min = min;
			Max = max;
		}
		/// <summary>
		/// Takes defaults that are not floats, such as bools, strings or enums other than
		/// Parameters, and leaves the type UnTyped; a lone Parameters value binds to the type-only
		/// constructor instead.
		/// </summary>
		public ParameterAttribute(object defaultValue, float min = 0, float max = 1)
		{
			visible = true;
			enabled = true;
			type = Parameters.UnTyped;

			defaultRef = defaultValue;
			Min = min;
			Max = max;
		}
		/// <summary>
		/// A Parameters value followed by a string binds here rather than to the object overload,
		/// so any string default given with a type gets a 0-to-0 range unless the type is
		/// IconString.
		/// </summary>
		public ParameterAttribute(Parameters parameterType, string icon)
		{
			visible = true;
			enabled = true;
			type = parameterType;

			defaultRef = icon;

			// IconString gets a fixed Max of 68; other types keep Min and Max at 0.
			if (parameterType == Parameters.IconString)
				Max = 68;
		}
		public ParameterAttribute(Parameters parameterType)
		{
			visible = true;
			enabled = true;
			type = parameterType;

			// Same IconString cap as the icon-string form, but no default value is stored.
			if (parameterType == Parameters.IconString)
				Max = 68;
		}
		public ParameterAttribute(Parameters parameterType, object defaultValue, float min = 0, float max = 1)
		{
			visible = true;
			enabled = true;
			type = parameterType;

			defaultRef = defaultValue;
			Min = min;
			Max = max;

			// Runs after the range arguments, so it overrides any max given:
			// (Parameters.IconString, a default, 0, 10) ends with Max 68.
			if (parameterType == Parameters.IconString)
				Max = 68;
		}

		/// <summary>
		/// Is this an unbindable parameter
		/// </summary>
		/// <returns>True if unbindable</returns>
		public bool IsUnbindable()
		{
			// Instance form of the check, testing this attribute's own ParameterType; its case
			// list matches Unbindable below, and the two must be changed together.
			switch (ParameterType)
			{
				case Parameters.Color:
				case Parameters.CustomList:
				case Parameters.Button:
				case Parameters.Section:
				case Parameters.CurvedFloat:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Is this an unbindable parameter
		/// </summary>
		/// <returns>True if unbindable</returns>
		public static bool Unbindable(Parameters ptype)
		{
			// Static form for callers holding only a Parameters value: Color, CustomList, Button,
			// Section and CurvedFloat return true, and every other type, including UnTyped,
			// returns false.
			switch (ptype)
			{
				case Parameters.Color:
				case Parameters.CustomList:
				case Parameters.Button:
				case Parameters.Section:
				case Parameters.CurvedFloat:
					return true;
				default:
					return false;
			}
		}
	}

	/// <summary>
	/// Specifies that a separator should be used
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SeparatorAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public SeparatorAttribute()
		{
		}
	}

	/// <summary>
	/// Adds a slider after a parameter
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SliderTypeAttribute : Attribute
	{
		private SliderType type;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">The slider type</param>
		public SliderTypeAttribute(SliderType type)
		{
			// Set directly, or to SliderType.Normal through the parameterless constructor.
			this.type = type;
		}

		/// <summary>
		/// Constructor for normal slider
		/// </summary>
		public SliderTypeAttribute() : this(SliderType.Normal)
		{
		}

		/// <summary>
		/// The slider type
		/// </summary>
		public SliderType Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}
	}

	/// <summary>
	/// Specifies tick decorations on a slider
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class TicksAttribute : Attribute
	{
		private TickType type;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="f">The specified tick type</param>
		public TicksAttribute(TickType f)
		{
			// The tick type is stored as given and can be replaced through TickType.
			type = f;
		}

		/// <summary>
		/// The tick type
		/// </summary>
		public TickType TickType
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}
	}

	/// <summary>
	/// Attribute to indicate the node type requires baking
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class RequiresBakingAttribute : Attribute
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public RequiresBakingAttribute()
		{
		}
	}

}
