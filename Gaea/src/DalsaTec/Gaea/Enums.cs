using System.ComponentModel;

namespace DalsaTec.Gaea;

/// <summary>
/// Sixteen marker colors; members are stored by position, so reordering changes the color of
/// existing marks.
/// </summary>
public enum MarkBrushes
{
    MarkOrange,
    MarkLightOrange,
    MarkYellow,
    MarkLime,
    MarkOlive,
    MarkGreen,
    MarkTeal,
    MarkDarkBlue,
    MarkBlue,
    MarkPurple,
    MarkMagenta,
    MarkPink,
    MarkGray,
    MarkTan,
    MarkDarkYellow,
    MarkBrown
}

/// <summary>
/// Node categories used to pick a node's color; there is no member for "none".
/// </summary>
public enum NodeElementColor
{
    Primitive,
    Adjustment,
    Filter,
    Erosion,
    LookDev,
    Snow,
    Water,
    Data,
    Surface,
    Color,
    Utility,
    Output,
    Texture
}

public enum NodeStackPadding
{
    Compact,
    Normal
}

internal enum NudgeDirection
{
    Up,
    Down,
    Left,
    Right
}

/// <summary>
/// The Description attribute holds the label shown to the user; the member name encodes the
/// percentage, with P0 meaning off.
/// </summary>
public enum OverlayOpacity
{
    [Description("Off")] P0,
    [Description("10%")] P10,
    [Description("25%")] P25,
    [Description("50%")] P50,
    [Description("75%")] P75,
    [Description("100%")] P100
}

public enum PortDirection
{
    In,
    Out
}

public enum PortElementType
{
    Normal,
    Collapsed
}

/// <summary>
/// Values are distinct powers of two so they can be combined, yet the enum lacks [Flags], so
/// ToString and HasFlag display combinations as plain numbers.
/// </summary>
public enum PresetType
{
    Node = 1,
    NodeProxy = 2,
    NodePrime = 4,
    SnapIn = 8,
    EntireNode = 16,
    NodeDefault = 32,
    Group = 64,
    GraphOrganization = 128
}

public enum QTaskDialogButtonKind
{
    Normal,
    Primary,
    Secondary,
    Destructive
}

public enum QTaskDialogButtonLayout
{
    Classic,
    CommandLinks
}

public enum QTaskDialogButtonResult
{
    Custom,
    OK,
    Cancel,
    Yes,
    No,
    Retry,
    Close,
    Apply,
    Save,
    Discard
}

public enum QTaskDialogButtonSize
{
    Auto,
    Small,
    Normal,
    Large,
    CommandLink
}

public enum QTaskDialogIcon
{
    None,
    Information,
    Question,
    Warning,
    Error,
    Success,
    Shield,
    Custom
}

internal enum SavePromptResult
{
    Save,
    Discard,
    Cancel
}

public enum SnapToItemMode
{
    EdgeAndCenter,
    EdgeOnly,
    CenterOnly
}

/// <summary>
/// How a group holds its nodes: laid out freely, as a plain group, or as a stack.
/// </summary>
public enum GroupMode
{
    Free,
    Group,
    Stack
}

/// <summary>
/// Severity of an alert shown by AlertPresenter; it picks the alert's palette.
/// </summary>
public enum AlertType
{
    Information,
    Warning,
    Error,
    Success
}

/// <summary>
/// Accent colours of the theme; WPF.GetBrush looks up "Accent-[set-]name".
/// </summary>
public enum BrushName
{
    Red,
    Green,
    Gray,
    Blue,
    Bright,
    Yellow,
    Teal,
    Orange,
    OrangeSelected,
    PurpleSelected,
    PinkSelected,
    BlueSelected
}

/// <summary>
/// Variants of each accent colour; Standard has no infix in the resource key.
/// </summary>
public enum BrushSet
{
    Standard,
    Muted,
    Strong,
    Transparent,
    Main,
    Darker
}
