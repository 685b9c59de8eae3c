/*
 * Describes one automation parameter as an immutable value: its type, its name, default and
 * current values, optional range, enum labels, flag labels and metadata. The struct replaces the
 * record's generated text with its own ToString, which wraps the output of PrintMembers in
 * "ParamSpec { ... }". Values are appended through StringBuilder.Append(object). A null field
 * therefore prints nothing after its "Name = " label, and the arrays and dictionary print their
 * type name instead of their contents.
 */
using System.Text;

namespace DalsaTec.Gaea.Engine.Automation;

/// <summary>
///     Design-time specification of a single automation parameter.
///     <para>
///         A <c>ParamSpec</c> is the host's declaration of <i>what</i> a node exposes to the
///         automation system - it says nothing about <i>how</i> the host renders it. The same
///         descriptor drives the TUI knob, a GUI slider, a MIDI mapping, or an API request; all
///         of those interpret the same semantic constraints.
///     </para>
///     <para>
///         Implementations should populate every field that is meaningful for their
///         <see cref="Type" />. Consumers are expected to clamp user input to
///         <see cref="Min" /> / <see cref="Max" /> and present
///         <see cref="EnumItems" /> / <see cref="Flags" /> labels verbatim.
///     </para>
/// </summary>
/// <param name="Type">
///     The semantic data kind. Determines which optional fields
///     (<see cref="Min" />/<see cref="Max" />, <see cref="EnumItems" />, <see cref="Flags" />)
///     are expected to be populated.
/// </param>
/// <param name="Name">
///     The stable, machine-readable name of the parameter. Must match the value passed to
///     <see cref="INodeAutomation.GetParam" /> / <see cref="INodeAutomation.SetParam" />.
/// </param>
/// <param name="Default">
///     The node's compiled-in default value, as a boxed value of <see cref="Type" />.
/// </param>
/// <param name="Current">
///     The node's current committed value, as a boxed value of <see cref="Type" />.
/// </param>
/// <param name="Min">
///     The inclusive lower bound, when meaningful. Always <see langword="null" /> for
///     <see cref="ParamType.Bool" />, <see cref="ParamType.Enum" />, <see cref="ParamType.Flags" />,
///     and <see cref="ParamType.Curve" />.
/// </param>
/// <param name="Max">
///     The inclusive upper bound, when meaningful. Always <see langword="null" /> for
///     the same semantic types as <paramref name="Min" />.
/// </param>
/// <param name="EnumItems">
///     The ordered set of selectable labels for <see cref="ParamType.Enum" /> (selected index
///     equals the value). <see langword="null" /> for all other semantic types.
/// </param>
/// <param name="Flags">
///     The ordered set of flag labels for <see cref="ParamType.Flags" /> (the value is a packed
///     bitmask with bit <c>i</c> corresponding to <c>Flags[i]</c>). <see langword="null" /> for
///     all other semantic types.
/// </param>
/// <param name="Metadata">
///     Optional, host-defined auxiliary data. Hosts and node authors are free to use this to
///     carry domain-specific hints (units, suggested step sizes, descriptions, etc.) without
///     changing this interface. Always prefer well-known property names over invented ones.
///     <see langword="null" /> means no auxiliary data.
/// </param>
public readonly record struct ParamSpec(
    ParamType Type,
    string Name,
    object? Default,
    object? Current,
    object? Min = null,
    object? Max = null,
    string[]? EnumItems = null,
    bool[]? Flags = null,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    ///     Returns a string representation of the parameter descriptor.
    /// </summary>
    /// <returns>
    ///     A human-readable summary of the parameter descriptor.
    /// </returns>
    public override string ToString()
    {
        // Uses the same layout as the compiler-generated record ToString, so the text stays
        // familiar when debugging.
        StringBuilder stringBuilder = new();
        stringBuilder.Append("ParamSpec { ");
        // PrintMembers always returns true, so a space is always added before the closing brace.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(" ");
        }

        stringBuilder.Append("}");
        return stringBuilder.ToString();
    }

    /// <summary>
    ///     Appends to string.
    /// </summary>
    /// <param name="builder">
    ///     The text builder to append to.
    /// </param>
    /// <returns>
    ///     true
    /// </returns>
    private bool PrintMembers(StringBuilder builder)
    {
        // Members are written in declaration order, separated by ", ", and there is no separator
        // after the last one.
        builder.Append("Type = ");
        builder.Append(Type.ToString());
        builder.Append(", ");
        builder.Append("Name = ");
        builder.Append(Name);
        builder.Append(", ");
        builder.Append("Default = ");
        // Default and Current are boxed, so they print through their own ToString. A null value
        // gives "Default = " with nothing after it.
        builder.Append(Default);
        builder.Append(", ");
        builder.Append("Current = ");
        builder.Append(Current);
        builder.Append(", ");
        builder.Append("Min = ");
        builder.Append(Min);
        builder.Append(", ");
        builder.Append("Max = ");
        builder.Append(Max);
        builder.Append(", ");
        builder.Append("EnumItems = ");
        // An array prints as its type name, for example "System.String[]", not as its items.
        builder.Append(EnumItems);
        builder.Append(", ");
        builder.Append("Flags = ");
        builder.Append(Flags);
        builder.Append(", ");
        builder.Append("Metadata = ");
        // The last member has no trailing separator; ToString adds the space and the closing brace
        // after it.
        builder.Append(Metadata);
        return true;
    }
}
