/*
 * Describes one automation parameter: its type, name, default and current values, with optional
 * bounds, enum item names, flags and metadata.
 */
namespace DalsaTec.Gaea.Engine.Automation;

public readonly record struct ParamSpec(
    ParamType Type,
    string Name,
    object Default,
    object Current,
    object? Min = null,
    object? Max = null,
    string[]? EnumItems = null,
    bool[]? Flags = null,
    IReadOnlyDictionary<string, string>? Metadata = null);
