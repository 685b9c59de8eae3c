/*
 * Holds option sets used by the controls: binding kinds, browser and curve modes, search and
 * filter choices, and toolbar item kinds. Several start with a None or Any member; its value is 0,
 * which is also the default of the type, so an unset field reads as that member.
 */
namespace DalsaTec.Gaea.Controls;

/// <summary>
/// The values are 0, 2, 4 and 8, and the type has no Flags attribute. Both is its own value, 8, not
/// Variable and Expression combined (6).
/// </summary>
public enum BindType
{
    None = 0,
    Variable = 2,
    Expression = 4,
    Both = 8
}

public enum BrowserMode
{
    FileBrowser,
    FolderBrowser
}

public enum CurveChannel
{
    Scalar,
    Red,
    Green,
    Blue
}

public enum CurveEditorMode
{
    Scalar,
    Rgb
}

public enum FilterCriteria
{
    None,
    MarkedForExport,
    Generators,
    Simulations,
    Colorizors,
    Exportable,
    Logic,
    Heavy,
    Orphans,
    Errors,
    RequiresBaking,
    Bypassed,
    HasModifiers
}

public enum FilterFuzziness
{
    Strict,
    Balanced,
    Broad,
    Exploratory
}

public enum FilterLevel
{
    Any,
    Low,
    Medium,
    High
}

public enum GradientFlow
{
    Any,
    DarkToLight,
    LightToDark,
    Mixed
}

public enum IconStyle
{
    Text,
    Icon,
    IconAndText
}

public enum LabelMode
{
    Heading,
    Subheading,
    Important,
    Alert
}

public enum ListItemType
{
    Generic,
    Graph,
    Node,
    Group
}

/// <summary>
/// Values follow declaration order, from Half (0) to Max (8), with Default (4) between the Down and
/// Up steps.
/// </summary>
public enum NudgeCommand
{
    Half,
    Double,
    Min,
    Down10,
    Down1,
    Default,
    Up1,
    Up10,
    Max
}

public enum NumericEditKind
{
    Float,
    Int
}

/// <summary>
/// This lists Int then Float, while NumericEditKind lists Float then Int. The same number therefore
/// means different members: 0 is Float there and Int here.
/// </summary>
public enum NumericType
{
    Int,
    Float
}

public enum ProgressMode
{
    Lines,
    Dots
}

public enum QIconState
{
    Normal,
    LoopAnimation
}

public enum QParamBorder
{
    None,
    Dotted,
    Box
}

public enum QToolbarItemKind
{
    Button,
    Toggle,
    Radio,
    Dropdown,
    Separator
}

public enum QToolbarPlacement
{
    Toolbar,
    Overflow,
    Hidden
}

internal enum RenderSurfaceMode
{
    None,
    SelectedNode,
    LastRender
}

public enum RulerEdge
{
    Top,
    Left
}

public enum SaturationFilter
{
    Any,
    Muted,
    Vivid,
    Neutral
}

public enum SearchItemType
{
    Nodes,
    Portals,
    Presets,
    ExistingNodes,
    Macro
}

public enum SearchType
{
    NodeSearch,
    DraggedConnection,
    Portals,
    Navigate
}

public enum Shrunken
{
    None,
    Little,
    Lot
}

public enum TemperatureFilter
{
    Any,
    Warm,
    Cool
}

public enum TextAdornerPosition
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

public enum TreeViewItemXType
{
    Graph,
    Group,
    Item
}
