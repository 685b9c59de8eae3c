using System;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Attribute used to flag a property as "Developer" only
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class DevAttribute : System.Attribute
{
}

/// <summary>
/// Flags this node (or attribute) as hidden
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class HiddenAttribute : System.Attribute
{
}

/// <summary>
/// Specifies a list of named Snap Ins that can be used with this node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CanSnapAttribute : System.Attribute
{
    private string[] fSnaps;

    /// <summary>
    /// Constructor
    /// </summary>
    public CanSnapAttribute(params string[] snaps)
    {
        fSnaps = snaps;
    }


    /// <summary>
    /// Gets/Sets the enabled Snap Ins
    /// </summary>
    public string[] SnapIns
    {
        get { return fSnaps; }
        set { fSnaps = value; }
    }
}

/// <summary>
/// Specifies the sub-classification of the node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ClassificationAttribute : System.Attribute
{
    private Classification fClassification;

    /// <summary>
    /// Constructor
    /// </summary>
    public ClassificationAttribute(Classification classification)
    {
        fClassification = classification;
    }

    /// <summary>
    /// Gets/Sets the classification
    /// </summary>
    public Classification Classification
    {
        get { return fClassification; }
        set { fClassification = value; }
    }
}


/// <summary>
/// Node library command
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CommandAttribute : System.Attribute
{
    private string fName;
    private string fDescription;
    private string fIcon;

    /// <summary>
    /// Constructor
    /// </summary>
    public CommandAttribute(string name, string description, string icon)
    {
        fName = name;
        fDescription = description;
        fIcon = icon;
    }

    /// <summary>
    /// The name of the command (used in UI if specified, otherwise will be inferred from the method name)
    /// </summary>
    public string Name
    {
        get { return fName; }
        set { fName = value; }
    }

    /// <summary>
    /// The description for the command
    /// </summary>
    public string Description
    {
        get { return fDescription; }
        set { fDescription = value; }
    }


    /// <summary>
    /// The icon for the command
    /// </summary>
    public string Icon
    {
        get { return fIcon; }
        set { fIcon = value; }
    }
}


/// <summary>
/// An attribute for requesting a custom colorization step before rendering
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CustomColorizationAttribute : System.Attribute
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public CustomColorizationAttribute()
    {

    }
}


/// <summary>
/// An attribute for requesting a custom underlay processing before rendering
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CustomUnderlayAttribute : System.Attribute
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public CustomUnderlayAttribute()
    {

    }
}


/// <summary>
/// An attribute for assigning a custom editor to a particular parameter
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CustomEditorAttribute : System.Attribute
{
    private string fEditor;

    /// <summary>
    /// Constructor taking the name of the editor
    /// </summary>
    /// <param name="editor">The name of the editor</param>
    public CustomEditorAttribute(string editor)
    {
        fEditor = editor;
    }

    /// <summary>
    /// Gets the name of the editor
    /// </summary>
    public string Editor
    {
        get { return fEditor; }
        set { fEditor = value; }
    }
}


/// <summary>
/// Specifies a classification family for a particular node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FamilyAttribute : System.Attribute
{
    private string fFamily;

    /// <summary>
    /// Constructor
    /// </summary>
    public FamilyAttribute(string family)
    {
        fFamily = family;
    }

    /// <summary>
    /// Gets/Sets the new family name
    /// </summary>
    public string Family
    {
        get { return fFamily; }
        set { fFamily = value; }
    }
}


/// <summary>
/// Specifies the "newness" of the node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class NewAttribute : System.Attribute
{
    private NewNodeType fNew;

    /// <summary>
    /// Constructor
    /// </summary>
    public NewAttribute(NewNodeType newness = NewNodeType.New)
    {
        fNew = newness;
    }


    /// <summary>
    /// Gets/Sets the newness
    /// </summary>
    public NewNodeType Newness
    {
        get { return fNew; }
        set { fNew = value; }
    }
}


/// <summary>
/// Name of node, property, etc. 
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class NameAttribute : System.Attribute
{
    private string fName;

    /// <summary>
    /// Constructor
    /// </summary>
    public NameAttribute(string name)
    {
        fName = name;
    }

    /// <summary>
    /// Gets/Sets the name
    /// </summary>
    public string Name
    {
        get { return fName; }
        set { fName = value; }
    }
}


/// <summary>
/// Name of icon resource to use for element
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
public sealed class IconAttribute : System.Attribute
{
    private string fIcon;

    /// <summary>
    /// Constructor
    /// </summary>
    public IconAttribute(string icon)
    {
        fIcon = icon;
    }

    /// <summary>
    /// Gets/Sets the icon
    /// </summary>
    public string Icon
    {
        get { return fIcon; }
        set { fIcon = value; }
    }
}

/// <summary>
/// Attribute used to specify that a property or node can be previewed on the viewport
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class PreviewAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public PreviewAttribute()
    {

    }
}


/// <summary>
/// Attribute used to flag a node as an "accumulator" that needs
/// to pass values to another subsequent "accumulator"
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AccumulatorAttribute : System.Attribute
{
    private AccummulationType fAccu;

    /// <summary>
    /// Constructor
    /// </summary>
    public AccumulatorAttribute(AccummulationType type)
    {
        fAccu = type;
    }

    /// <summary>
    /// Gets/sets the type of accumulation this node represents
    /// </summary>
    public AccummulationType Type
    {
        get { return fAccu; }
        set { fAccu = value; }
    }
}

/// <summary>
/// Attribute used to flag a node as a consumer of accumulated data, but not
/// offering any yet.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UsesAccumulationAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public UsesAccumulationAttribute()
    {

    }
}

/// <summary>
/// Attribute used to flag a node as being a work-in-progress still.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class WipAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public WipAttribute()
    {

    }
}


/// <summary>
/// Specifies the type of Gizmo the node supports
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class GizmoAttribute : System.Attribute
{
    private GizmoType fGizmo;

    /// <summary>
    /// Constructor
    /// </summary>
    public GizmoAttribute(GizmoType g)
    {
        fGizmo = g;
    }

    /// <summary>
    /// Gets/Sets the gizmo type
    /// </summary>
    public GizmoType Type
    {
        get { return fGizmo; }
        set { fGizmo = value; }
    }
}

/// <summary>
/// Specifies a list of keywords used in the node library filtering
/// </summary>
public class KeywordsAttribute : System.Attribute
{
    private string[] fKeywords;

    /// <summary>
    /// Constructor
    /// </summary>
    public KeywordsAttribute(params string[] keywords)
    {
        fKeywords = keywords;
    }

    /// <summary>
    /// Gets/sets the list of keywords
    /// </summary>
    public string[] Keywords
    {
        get { return fKeywords; }
        set { fKeywords = value; }
    }
}

/// <summary>
/// Specifies that the node has a set number of named inputs/exports
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OrderedPortsAttribute : System.Attribute
{
}

/// <summary>
/// Specifies a unique shortcode for a node in the quick assign library
/// </summary>
public class ShortCodeAttribute : System.Attribute
{
    private string fCodes;

    /// <summary>
    /// Constructor
    /// </summary>
    public ShortCodeAttribute(string codes)
    {
        fCodes = codes;
    }

    /// <summary>
    /// Gets/Sets a list of shortcodes
    /// </summary>
    public string Codes
    {
        get { return fCodes; }
        set { fCodes = value; }
    }
}


/// <summary>
/// Attribute specifies a library snap in for modifying the behavior of a node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SnapInAttribute : System.Attribute
{
    private readonly string fName;
    private readonly string fTarget;
    /// <summary>
    /// Constructor
    /// </summary>
    public SnapInAttribute(string name, string targeType)
    {
        fName = name;
        fTarget = targeType;
    }

    /// <summary>
    /// The name of the Snap In
    /// </summary>
    public string Name
    {
        get { return fName; }
    }

    /// <summary>
    /// The target snapped node type
    /// </summary>
    public string Target
    {
        get { return fTarget; }
    }

    /// <summary>
    /// An empty target string stands for a snap-in with no particular target node type.
    /// </summary>
    public SnapInAttribute(string name) : this(name, "")
    {
    }
}


/// <summary>
/// Specifies the node toolbox location of the node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolboxAttribute : System.Attribute
{
    private NodeCategory fCategory;

    /// <summary>
    /// Constructor
    /// </summary>
    public ToolboxAttribute(NodeCategory category)
    {
        fCategory = category;
    }

    /// <summary>
    /// Gets/Sets the category
    /// </summary>
    public NodeCategory Category
    {
        get { return fCategory; }
        set { fCategory = value; }
    }
}

/// <summary>
/// Specifies how even shapelets handle if an underlay attaches to it
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class UnderlayAttribute : System.Attribute
{
    private UnderlayHandling fHandling;

    /// <summary>
    /// Constructor
    /// </summary>
    public UnderlayAttribute(UnderlayHandling handling)
    {
        fHandling = handling;
    }

    /// <summary>
    /// Gets/Sets the handling type
    /// </summary>
    public UnderlayHandling Handling
    {
        get { return fHandling; }
        set { fHandling = value; }
    }
}

/// <summary>
/// A node attribute specifier that flags it as "official"
/// </summary>
public class OfficialAttribute : System.Attribute
{
}


/// <summary>
/// Stops the purging mechanism from removing the node
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class PreventPurgeAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public PreventPurgeAttribute()
    {
    }
}

/// <summary>
/// Specifies a property is an advanced option (i.e., hidden from the basic UI)
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AdvancedOptionAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public AdvancedOptionAttribute()
    {
    }
}

/// <summary>
/// Specifies that a particular node can create additional ports at runtime
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CanCreatePortsAttribute : System.Attribute
{
    private int fMax;

    /// <summary>
    /// Constructor
    /// </summary>
    public CanCreatePortsAttribute(int max)
    {
        fMax = max;
    }

    /// <summary>
    /// Gets/Sets the number of ports created
    /// </summary>
    public int MaxPorts
    {
        get { return fMax; }
        set { fMax = value; }
    }
}

/// <summary>
/// Specifies that a parameter value is a significant curve and should
/// support some additional editing features
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CurveAttribute : System.Attribute
{
    /// <summary>
    /// The curve constant, should be > 0
    /// </summary>
    public float Curve;

    /// <summary>
    /// Constructor
    /// </summary>
    public CurveAttribute(float f)
    {
        // This is a public field rather than a property. The constructor stores any value,
        // including values at or below zero.
        Curve = f;
    }
}

/// <summary>
/// Specifies a particular custom editing control for the property
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class CustomControlAttribute : System.Attribute
{
    private readonly string fNamespace;

    /// <summary>
    /// Constructor
    /// </summary>
    public CustomControlAttribute(string qualifiedNamespace)
    {
        fNamespace = qualifiedNamespace;
    }

    /// <summary>
    /// The namespace of the control (should implement INodeEditor interface)
    /// </summary>
    public string Namespace
    {
        get { return fNamespace; }
    }
}

/// <summary>
/// Directives to the TextMaster
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DirectivesAttribute : System.Attribute
{
    private string[] fDirectives;

    /// <summary>
    /// Constructor
    /// </summary>
    public DirectivesAttribute(params string[] directives)
    {
        fDirectives = directives;
    }

    /// <summary>
    /// The list of directives
    /// </summary>
    public string[] Directives
    {
        get { return fDirectives; }
        set { fDirectives = value; }
    }
}


/// <summary>
/// Specifies a property that changes so much the node requires regeneration
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ForceRegenerateAttribute : System.Attribute
{
    private bool fSoft;

    /// <summary>
    /// Constructor
    /// </summary>
    public ForceRegenerateAttribute(bool soft = false)
    {
        // By default a change forces a full regeneration; passing true asks for the soft form.
        fSoft = soft;
    }

    /// <summary>
    /// If true, on software regeneration
    /// </summary>
    public bool Soft
    {
        get{ return fSoft; }
        set{ fSoft = value; }
    }
}

/// <summary>
/// Specifies special text formatting
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class TextFormatAttribute : System.Attribute
{
    private bool fRightAligned;
    private bool fMono;
    private string fB;

    /// <summary>
    /// Constructor
    /// </summary>
    public TextFormatAttribute(bool rightAligned, bool monospaced, string brushString = "")
    {
        fRightAligned = rightAligned;
        fMono = monospaced;
        fB = brushString;
    }

    /// <summary>
    /// Gets/sets right-aligned flag
    /// </summary>
    public bool IsRightAligned
    {
        get{ return fRightAligned; }
        set{ fRightAligned = value; }
    }


    /// <summary>
    /// Gets/sets monospaced flag
    /// </summary>
    public bool IsMonospaced
    {
        get { return fMono; }
        set { fMono = value; }
    }

    /// <summary>
    /// Gets/sets the color
    /// </summary>
    public string BrushString
    {
        get { return fB; }
        set { fB = value; }
    }
}

/// <summary>
/// Specifies a group a property belongs to
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class GroupAttribute : System.Attribute
{
    private readonly string fName;
    private readonly GroupType fType;
    private bool fCollapse;

    /// <summary>
    /// Constructor
    /// </summary>
    public GroupAttribute(string name, GroupType type = GroupType.Fixed, bool isCollapsed = false)
    {
        fName = name;
        fType = type;
        fCollapse = isCollapsed;
    }

    /// <summary>
    /// Gets the name of the group
    /// </summary>
    public string Name
    {
        get { return fName; }
    }

    /// <summary>
    /// Gets the type of the group
    /// </summary>
    public GroupType Type
    {
        get { return fType; }
    }

    /// <summary>
    /// Gets/sets the collapsed state
    /// </summary>
    public bool IsCollapsed
    {
        get { return fCollapse; }
        set { fCollapse = value; }
    }
}

/// <summary>
/// Specifies a group used to store other groups and properties
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SuperGroupAttribute : System.Attribute
{
    private readonly string fName;

    /// <summary>
    /// Constructor
    /// </summary>
    public SuperGroupAttribute(string name)
    {
        fName = name;
    }

    /// <summary>
    /// The name of the super group
    /// </summary>
    public string Name
    {
        get { return fName; }
    }
}

/// <summary>
/// Specifies that the group can be toggled on and off with the containing
/// boolean property (the first member of the group)
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class GroupToggle : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public GroupToggle()
    {
    }
}

/// <summary>
/// Specifies that the property is the first child member of a uniform collection
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FirstUniformChild : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public FirstUniformChild()
    {
    }
}

/// <summary>
/// Specifies that the property is the last child member of a uniform collection
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class LastUniformChild : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public LastUniformChild()
    {
    }
}


/// <summary>
/// Specifies that a property is a Prime (Master) node to a collection of Slave (scope) nodes
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class IsPrimeAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public IsPrimeAttribute()
    {
    }
}


/// <summary>
/// Specifies a group used by the PrimeProject to move values as a unit to the Slave Nodes
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PrimeGroup : System.Attribute
{
    private int fGroup;

    /// <summary>
    /// Constructor
    /// </summary>
    public PrimeGroup(int i = 0)
    {
        fGroup = i;
    }

    /// <summary>
    /// Gets/Sets the group ID the node belongs to
    /// </summary>
    public int Group
    {
        get { return fGroup; }
        set { fGroup = value; }
    }
}

/// <summary>
/// Specifies that a boolean group toggle, has named meanings
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NamedToggleAttribute : System.Attribute
{
    private string fOn;
    private string fOff;

    /// <summary>
    /// Constructor
    /// </summary>
    public NamedToggleAttribute(string on, string off)
    {
        fOn = on;
        fOff = off;
    }

    /// <summary>
    /// Gets/Sets the on instance
    /// </summary>
    public string On
    {
        get { return fOn; }
        set { fOn = value; }
    }

    /// <summary>
    /// Gets/Sets the off instance
    /// </summary>
    public string Off
    {
        get { return fOff; }
        set { fOff = value; }
    }
}

/// <summary>
/// Defines a preset for color palette interpolation
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PalettePreset : System.Attribute
{
    private string fPreset;

    /// <summary>
    /// Constructor
    /// </summary>
    public PalettePreset(string preset)
    {
        fPreset = preset;
    }

    /// <summary>
    /// Gets/Sets the preset
    /// </summary>
    public string Preset
    {
        get { return fPreset; }
        set { fPreset = value; }
    }
}


/// <summary>
/// Defines a property control used on a node
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParameterAttribute : System.Attribute
{
    /// <summary>
    /// The default is set once by the constructor, while range, visibility and enablement stay
    /// mutable after construction.
    /// </summary>
    private readonly object fDefault;
    private float fMin;
    private float fMax;
    public object Default => fDefault;
    private bool fIsVisible;
    private bool fIsEnabled;

    private readonly Parameters fType;

    public float Min
    {
        get => fMin;
        set => fMin = value;
    }

    public float Max
    {
        get => fMax;
        set => fMax = value;
    }

    public bool IsVisible
    {
        get => fIsVisible;
        set => fIsVisible = value;
    }

    public bool IsEnabled
    {
        get => fIsEnabled;
        set => fIsEnabled = value;
    }

    public Parameters ParameterType => fType;

    /// <summary>
    /// Leaves Default null and Min and Max at zero. Only visibility, enablement and the Float type
    /// are set.
    /// </summary>
    public ParameterAttribute()
    {
        fIsVisible = true;
        fIsEnabled = true;
        fType = Parameters.Float;
    }

    /// <summary>
    /// With only a default given, the range is 0 to 1. For example, Parameter(0.5f) produces a
    /// slider from 0 to 1 starting at 0.5.
    /// </summary>
    public ParameterAttribute(float defaultValue, float min = 0.0f, float max = 1.0f)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = Parameters.Float;
        this.fDefault = (object) defaultValue;
        this.Min = min;
        this.Max = max;
    }

    /// <summary>
    /// The two defaults are always packed into a Float2, while the recorded type is whatever the
    /// caller passes, so the two can disagree.
    /// </summary>
    public ParameterAttribute(Parameters parameterType, float default1, float default2, float min = 0.0f, float max = 1f)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = parameterType;
        this.fDefault = (object) new Float2(default1, default2);
        this.Min = min;
        this.Max = max;
    }

    /// <summary>
    /// Unlike the (float, float, float) overload, this four-float form has no optional arguments,
    /// which keeps calls with two defaults from binding to the single-default overload.
    /// </summary>
    public ParameterAttribute(float default1, float default2, float min, float max)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = Parameters.Float2;
        this.fDefault = (object) new Float2(default1, default2);
        this.Min = min;
        this.Max = max;
    }

    /// <summary>
    /// Any boxed default lands here with the type recorded as Float, whatever the runtime type of
    /// defaultValue is. Use the overload that takes a Parameters value to record a different type.
    /// </summary>
    public ParameterAttribute(object defaultValue, float min = 0.0f, float max = 1f)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = Parameters.Float;
        this.fDefault = defaultValue;
        this.Min = min;
        this.Max = max;
    }

    public ParameterAttribute(Parameters parameterType, string icon)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = parameterType;
        this.fDefault = (object) icon;
        // AutoComplete reuses Max as a limit of 64 instead of a slider bound; every other type
        // leaves Max at its default of zero here.
        if (parameterType == Parameters.AutoComplete)
            this.Max = 64f;
    }

    public ParameterAttribute(Parameters parameterType)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = parameterType;
        // Only AutoComplete gets the 64 limit; other types keep the unset Min and Max.
        if (parameterType != Parameters.AutoComplete)
            return;
        this.Max = 64f;
    }
    public ParameterAttribute(Parameters parameterType, object defaultValue, float min = 0.0f, float max = 1f)
    {
        this.fIsVisible = true;
        this.fIsEnabled = true;
        this.fType = parameterType;
        this.fDefault = defaultValue;
        this.Min = min;
        this.Max = max;
        // The AutoComplete limit is applied after the caller's min and max, so it overrides any
        // max passed in for that type.
        if (parameterType != Parameters.AutoComplete)
            return;
        this.Max = 64f;
    }
    /// <summary>
    /// Parameter types whose underlying value is above 50 count as unbindable, except File, which
    /// stays bindable even though it sits above that threshold. Moving an enum member across 50
    /// changes this classification.
    /// </summary>
    public bool IsUnbindable() => (uint) this.ParameterType > 50U && this.ParameterType != Parameters.File;
    /// <summary>
    /// Same rule as IsUnbindable, for callers that hold only a parameter type and no attribute
    /// instance.
    /// </summary>
    public static bool Unbindable(Parameters ptype)
    {
        return (uint) ptype > 50U && ptype != Parameters.File;
    }
}

/// <summary>
/// Indicates that the control of this property should start with a line break above it
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SeparatorAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public SeparatorAttribute()
    {
    }
}

/// <summary>
/// Specifies a custom slider used to edit a float
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SliderTypeAttribute : System.Attribute
{
    private SliderType fT;

    /// <summary>
    /// Constructor
    /// </summary>
    public SliderTypeAttribute(SliderType type)
    {
        fT = type;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public SliderTypeAttribute() : this(SliderType.Linear)
    {
        
    }

    /// <summary>
    /// Gets the slider type
    /// </summary>
    public SliderType Type
    {
        get { return fT; }
        set { fT = value; }
    }
}


/// <summary>
/// Specifies what ticks should be drawn on the slider
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class TicksAttribute : System.Attribute
{
    private TickType fType;

    /// <summary>
    /// Constructor
    /// </summary>
    public TicksAttribute(TickType f)
    {
        fType = f;
    }

    /// <summary>
    /// Gets/Sets the type of tick to draw on the SLIDER control
    /// </summary>
    public TickType TickType
    {
        get { return fType; }
        set { fType = value; }
    }
}


/// <summary>
/// Marks a node as requiring baking
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RequiresBakingAttribute : System.Attribute
{
    /// <summary>
    /// Constructor
    /// </summary>
    public RequiresBakingAttribute()
    {
    }
}
