using System;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Standard is pinned to 0, and the rest follow in order.
/// </summary>
public enum Parameters
{
    Standard = 0,
    Enum,
    Custom,
    Seed,
    NamedToggle,
    HorizontalList,
    HorizontalListNoLabel,
    OptionGrid,
    OptionsGridDehumanized,
    IconGrid,
    GradientEditor,
    Command,
    CommandButton,
    ComputedString,
    Range,
    RangeClipper,
    Folder,
    TextBox,
    Array
}
