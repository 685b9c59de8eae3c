/*
 * Reads and writes a one-line text form of a parameter definition: a type keyword, a name,
 * defaults in parentheses, an optional bracketed metadata block, then a colon and the current
 * value, as in `float gain(1, 0, 10)[unit:"dB"]: 2.5`. Parse finds these sections with scanners
 * that skip quoted strings and nested brackets, splits them with SplitTopLevel and converts each
 * part by type into a ParamSpec. ToSyntax rebuilds the same layout from a ParamSpec through the
 * FormatValue overloads, so its output can be read back by Parse. All number handling uses the
 * invariant culture.
 */
using System.Globalization;
using System.Text;

namespace DalsaTec.Gaea.Engine.Automation;

/// <summary>
/// Parses and formats the textual syntax of a parameter definition.
/// </summary>
public static class ParamSpecParser
{
    /// <summary>
    /// Parses one parameter definition: a type name, the parameter name, its defaults in parentheses,
    /// an optional metadata block in brackets and the current value after a colon.
    /// </summary>
    public static ParamSpec Parse(string text)
    {
        // Trimming first means the type is everything before the first space, and the current
        // value ends at the end of the text.
        text = text.Trim();

        int typeEnd = text.IndexOf(' ');
        if (typeEnd < 0)
            throw new FormatException("Parameter spec must start with a type name.");

        var type = ParseType(text[..typeEnd].Trim());
        // The parenthesis search starts after the type. Any text between the type and this '('
        // becomes the name.
        int parenStart = text.IndexOf('(', typeEnd + 1);
        // If parenStart is -1, FindMatchingParenthesis returns -1 as well, so the check below
        // covers both a missing '(' and an unclosed one.
        int parenEnd = FindMatchingParenthesis(text, parenStart);
        if (parenStart < 0 || parenEnd < 0)
            throw new FormatException("Parameter spec must end with a metadata block.");

        // Both searches begin after the closing parenthesis and skip quoted text and nested
        // brackets. In `[unit:"dB"]: 2.5`, the colon inside the brackets is passed over, and
        // valueStart lands on the colon before 2.5.
        int metadataStart = FindCharOutsideQuotes(text, '[', parenEnd + 1);
        int valueStart = FindCharOutsideQuotes(text, ':', parenEnd + 1);
        if (valueStart < 0)
            throw new FormatException("Parameter spec must include a closing metadata block.");

        IReadOnlyDictionary<string, string> metadata = new Dictionary<string, string>();
        // A '[' found only after the colon belongs to the current value, not to the metadata
        // block.
        if (metadataStart >= 0 && metadataStart < valueStart)
        {
            // FindClosingQuote returns the bracket that closes the block. A result past the colon
            // means the brackets do not close before the value.
            int metadataEnd = FindClosingQuote(text, metadataStart);
            if (metadataEnd < 0 || metadataEnd > valueStart)
                throw new FormatException("Metadata block has an unterminated quoted string.");

            // Only the text between the brackets is passed on, without the brackets themselves.
            metadata = ParseMetadata(text[(metadataStart + 1)..metadataEnd]);
        }

        var name = text[(typeEnd + 1)..parenStart].Trim();
        var prefix = text[(parenStart + 1)..parenEnd].Trim();
        var current = text[(valueStart + 1)..].Trim();

        // For `(1, 0, 10)` the prefix splits into "1", "0" and "10", read below as default,
        // minimum and maximum. If there are fewer parts, the list indexer throws, which TryParse
        // reports as false.
        var prefixParts = SplitTopLevel(prefix);
        var currentParts = SplitTopLevel(current);

        // Float and Int parse the whole current text rather than its split parts. With
        // AllowThousands, a float current value of "1,000" therefore reads as 1000. Enum ignores
        // the split prefix, passes the whole braced list to ParseEnumItems and uses 0 as its
        // default. String treats every prefix part after the quoted default as a bool flag.
        return type switch
        {
            ParamType.Float => new ParamSpec(
                type,
                name,
                ParseFloat(prefixParts[0]),
                ParseFloat(current),
                ParseFloat(prefixParts[1]),
                ParseFloat(prefixParts[2]),
                null,
                null,
                metadata),
            ParamType.Int => new ParamSpec(
                type,
                name,
                ParseInt(prefixParts[0]),
                ParseInt(current),
                ParseInt(prefixParts[1]),
                ParseInt(prefixParts[2]),
                null,
                null,
                metadata),
            ParamType.Bool => new ParamSpec(
                type,
                name,
                ParseBool(prefixParts[0]),
                ParseBool(current),
                null,
                null,
                null,
                null,
                metadata),
            ParamType.Enum => new ParamSpec(
                type,
                name,
                0,
                ParseInt(current),
                null,
                null,
                ParseEnumItems(prefix),
                null,
                metadata),
            ParamType.Color => new ParamSpec(
                type,
                name,
                ParseFloatArray(prefixParts),
                ParseFloatArray(currentParts),
                null,
                null,
                null,
                null,
                metadata),
            ParamType.String => new ParamSpec(
                type,
                name,
                UnquoteString(prefixParts[0]),
                UnquoteString(current),
                null,
                null,
                null,
                prefixParts.Skip(1).Select(ParseBool).ToArray(),
                metadata),
            _ => throw new NotSupportedException(type.ToString())
        };
    }

    /// <summary>Attempts to parse syntax for one parameter definition.</summary>
    public static bool TryParse(string text, out ParamSpec spec)
    {
        // Every exception from Parse becomes false. This covers format errors, unknown types, bad
        // numbers and missing prefix parts.
        try
        {
            spec = Parse(text);
            return true;
        }
        catch
        {
            // On failure the out value is default, which for a reference type is null.
            spec = default;
            return false;
        }
    }

    /// <summary>Formats a parameter specification in the syntax read by <see cref="Parse"/>.</summary>
    public static string ToSyntax(ParamSpec spec)
    {
        // The lowercase type name matches the keywords accepted by ParseType.
        var type = spec.Type.ToString().ToLowerInvariant();
        var prefix = FormatPrefix(spec);
        var metadata = FormatMetadata(spec.Metadata);
        var current = FormatValue(spec.Current);

        // Metadata, when present, sits directly after the parentheses with no space, and the colon
        // is followed by one space. Parse trims around each section, so the spacing is not needed
        // when reading.
        return $"{type} {spec.Name}({prefix}){metadata}: {current}";
    }

    /// <summary>Formats the values written between the parentheses.</summary>
    private static string FormatPrefix(ParamSpec spec) => spec.Type switch
    {
        ParamType.Float => $"{FormatValue(spec.Default)}, {FormatValue(spec.Min)}, {FormatValue(spec.Max)}",
        ParamType.Int => $"{FormatValue(spec.Default)}, {FormatValue(spec.Min)}, {FormatValue(spec.Max)}",
        ParamType.Bool => FormatValue(spec.Default),
        ParamType.Enum => "{" + string.Join(", ", spec.EnumItems?.Select(FormatString) ?? []) + "}",
        ParamType.Color => FormatValue((float[])spec.Default!),
        ParamType.String => FormatValue(spec),
        _ => throw new NotSupportedException(spec.Type.ToString())
    };

    /// <summary>Formats a string default followed by its flags.</summary>
    private static string FormatValue(ParamSpec spec)
    {
        // The default is quoted through the object overload, and the flags are written as bare
        // true/false. For a default "a b" with one flag set, the result is `"a b",true`.
        var parts = new List<string> { FormatValue(spec.Default) };
        if (spec.Flags is { Length: > 0 })
            parts.AddRange(spec.Flags.Select(FormatValue));
        return string.Join(",", parts);
    }

    /// <summary>Formats metadata as a bracketed block; flags set to true are written as a bare key.</summary>
    private static string FormatMetadata(
        IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata is null || metadata.Count == 0)
            return string.Empty;

        // A value of "true" in any case is written as the key alone. ParseMetadata stores a bare
        // key as "true", so the entry reads back the same.
        var items = metadata.Select(item =>
            string.Equals(item.Value, "true", StringComparison.OrdinalIgnoreCase)
                ? item.Key
                : $"{item.Key}:{FormatValue(item.Value)}");
        return $"[{string.Join(",", items)}]";
    }

    /// <summary>Formats one metadata value, quoting it unless it reads as a bool or a number.</summary>
    private static string FormatValue(string value)
    {
        // Values that parse as bool, int or float stay unquoted. Any other value is quoted, and
        // ParseMetadata unquotes it again when reading.
        if (bool.TryParse(value, out _) ||
            int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) ||
            float.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out _))
        {
            return value;
        }

        return FormatWrappedString(value);
    }

    /// <summary>Formats an arbitrary parameter value.</summary>
    private static string FormatValue(object? value) => value switch
    {
        null => string.Empty,
        float x => x.ToString("R", CultureInfo.InvariantCulture),
        double x => x.ToString("R", CultureInfo.InvariantCulture),
        int x => x.ToString(CultureInfo.InvariantCulture),
        bool x => FormatValue(x),
        string x => FormatWrappedString(x),
        float[] x => FormatValue(x),
        double[] x => string.Join(";", x.Select(y => y.ToString("0.###", CultureInfo.InvariantCulture))),
        int[] x => string.Join(";", x.Select(y => y.ToString(CultureInfo.InvariantCulture))),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>Formats color components.</summary>
    private static string FormatValue(float[] values) =>
        string.Join(", ", values.Select(value => value.ToString("0.###", CultureInfo.InvariantCulture)));

    /// <summary>Formats a <c>bool</c> value.</summary>
    private static string FormatValue(bool value) => value ? "true" : "false";

    /// <summary>Quotes a string only when it contains whitespace or syntax characters.</summary>
    private static string FormatString(string value)
    {
        // Enum items are left bare unless they contain characters that the splitter or the block
        // scanners treat as syntax.
        if (value.Any(char.IsWhiteSpace) ||
            value.Contains(',') ||
            value.Contains('"') ||
            value.Contains('[') ||
            value.Contains(']'))
        {
            return FormatWrappedString(value);
        }

        return value;
    }

    /// <summary>Wraps a string in quotes, escaping backslashes and quotes.</summary>
    private static string FormatWrappedString(string value)
    {
        // Backslashes are escaped before quotes. Escaping quotes first would double the
        // backslashes added in front of them.
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>Maps type names to <see cref="ParamType"/>.</summary>
    private static ParamType ParseType(string value) =>
        value.ToLowerInvariant() switch
        {
            "bool" => ParamType.Bool,
            "int" => ParamType.Int,
            "float" => ParamType.Float,
            "enum" => ParamType.Enum,
            "string" => ParamType.String,
            "color" => ParamType.Color,
            _ => throw new FormatException($"Unknown parameter type '{value}'.")
        };

    /// <summary>Finds the parenthesis that closes the one at <paramref name="start"/>, ignoring quoted strings.</summary>
    private static int FindMatchingParenthesis(string text, int start)
    {
        // A start of -1 stands for a missing '(' found by IndexOf, and is passed through as not
        // found.
        if (start < 0)
            return -1;

        bool stringMode = false;
        bool escaping = false;
        int pairDepth = 0;

        // The scan starts on the opening parenthesis itself, so depth becomes 1 right away. It
        // reaches 0 only at the matching ')', with nested pairs in between counted on the way.
        for (int i = start; i < text.Length; i++)
        {
            var current = text[i];
            // A backslash escapes the next character only inside a quoted string. Outside quotes
            // it is an ordinary character.
            if (stringMode)
            {
                if (escaping)
                    escaping = false;
                else if (current == '\\')
                    escaping = true;
                else if (current == '"')
                    stringMode = false;
            }
            else if (current == '"')
                stringMode = true;
            else
            {
                if (current == '(')
                    pairDepth += 1;
                if (current == ')')
                {
                    pairDepth -= 1;
                    if (pairDepth == 0)
                        return i;
                }
            }
        }

        return -1;
    }

    /// <summary>Finds the bracket that closes the metadata block opened at <paramref name="start"/>, ignoring quoted strings.</summary>
    private static int FindClosingQuote(string text, int start)
    {
        // The scan has to start exactly on the '[' that opens the block. Any other starting
        // character gives -1.
        if (start < 0 || text[start] != '[')
            return -1;

        bool stringMode = false;
        bool escaping = false;
        int peerDepth = 0;

        for (int i = start; i < text.Length; i++)
        {
            var current = text[i];
            if (stringMode)
            {
                if (escaping)
                    escaping = false;
                else if (current == '\\')
                    escaping = true;
                else if (current == '"')
                    stringMode = false;
                continue;
            }

            if (current == '"')
            {
                stringMode = true;
                continue;
            }

            // Brackets are counted by depth, so `[a:[x],b]` closes at the outer bracket. Quoted
            // text, handled above, never changes the depth.
            if (current == '[')
                peerDepth += 1;
            if (current == ']')
            {
                peerDepth -= 1;
                if (peerDepth == 0)
                    return i;
            }
        }

        return -1;
    }

    /// <summary>Finds a character outside parentheses, brackets and quoted strings.</summary>
    private static int FindCharOutsideQuotes(string text, char value, int start)
    {
        bool stringMode = false;
        bool escaping = false;
        int openParens = 0;
        int openBlocks = 0;

        for (int i = start; i < text.Length; i++)
        {
            var current = text[i];
            if (stringMode)
            {
                if (escaping)
                    escaping = false;
                else if (current == '\\')
                    escaping = true;
                else if (current == '"')
                    stringMode = false;
            }
            else if (current == '"')
                stringMode = true;
            else
            {
                // The match is checked before the depth is updated. Only characters at depth zero,
                // outside quotes, count as a match.
                if (current == value && openBlocks == 0 && openParens == 0)
                    return i;

                if (current == '(')
                    openParens++;
                else if (current == ')')
                    openParens--;
                else if (current == '[')
                    openBlocks++;
                else if (current == ']')
                    openBlocks--;
            }
        }

        return -1;
    }

    /// <summary>Parses the metadata body; an item without a value is stored as <c>true</c>.</summary>
    private static IReadOnlyDictionary<string, string> ParseMetadata(string text)
    {
        // Keys are case-insensitive, and a repeated key keeps the last value seen.
        // `[hidden,unit:"dB"]` gives hidden = "true" and unit = "dB".
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in SplitTopLevel(text))
        {
            if (string.IsNullOrWhiteSpace(item))
                continue;

            // The key ends at the first colon outside quotes, so later colons stay part of the
            // value.
            int separator = FindCharOutsideQuotes(item, ':', 0);
            if (separator < 0)
            {
                metadata[item.Trim()] = "true";
                continue;
            }

            var key = item[..separator].Trim();
            var value = item[(separator + 1)..].Trim();
            // Only values wrapped in quotes are unescaped. Bare values such as 5 or true are
            // stored as they are written.
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = UnquoteString(value);
            metadata[key] = value;
        }

        return metadata;
    }

    /// <summary>Parses an enum item list wrapped in braces.</summary>
    private static string[] ParseEnumItems(string prefix)
    {
        var trimmed = prefix.Trim();
        // Brace checking comes before splitting. SplitTopLevel does not track braces, so they must
        // be removed first.
        if (!trimmed.StartsWith("{") || !trimmed.EndsWith("}"))
            throw new FormatException("Enum lists must be wrapped in {}.");

        var items = SplitTopLevel(trimmed[1..^1]);
        // Empty items are dropped, so `{a,,b}` and `{}` give two items and no items. Quoted items
        // are unescaped.
        return items.Select(item => item.Trim()).Where(item => item.Length > 0)
            .Select(item => item.Length >= 2 && item[0] == '"' && item[^1] == '"' ? UnquoteString(item) : item)
            .ToArray();
    }

    /// <summary>Splits comma-separated syntax ignoring quoted strings, parentheses and brackets.</summary>
    private static List<string> SplitTopLevel(string text)
    {
        var items = new List<string>();
        var current = new StringBuilder();
        bool stringMode = false;
        bool escaping = false;
        int bracketDepth = 0;
        int parenDepth = 0;

        // Each depth counter is changed only outside quotes. A comma splits only when both bracket
        // and parenthesis depth are zero.
        foreach (var character in text)
        {
            if (stringMode)
            {
                current.Append(character);
                if (escaping)
                    escaping = false;
                else if (character == '\\')
                    escaping = true;
                else if (character == '"')
                    stringMode = false;
                continue;
            }

            switch (character)
            {
                case '"':
                    stringMode = true;
                    current.Append(character);
                    break;
                case '[':
                    bracketDepth += 1;
                    current.Append(character);
                    break;
                case ']':
                    bracketDepth -= 1;
                    current.Append(character);
                    break;
                case '(':
                    parenDepth += 1;
                    current.Append(character);
                    break;
                case ')':
                    parenDepth -= 1;
                    current.Append(character);
                    break;
                case ',' when bracketDepth == 0 && parenDepth == 0:
                    items.Add(current.ToString().Trim());
                    current.Clear();
                    break;
                default:
                    current.Append(character);
                    break;
            }
        }

        // Empty input gives one empty item rather than none, so indexing the first part still
        // works. A trailing comma adds no final empty item: "a," gives just "a".
        if (current.Length > 0 || text.Length == 0)
            items.Add(current.ToString().Trim());

        return items;
    }

    /// <summary>Parses each value as a <c>float</c>.</summary>
    private static float[] ParseFloatArray(IEnumerable<string> values) => values.Select(ParseFloat).ToArray();

    /// <summary>Parses a <c>float</c> value.</summary>
    private static float ParseFloat(string value) =>
        float.Parse(value.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);

    /// <summary>Parses an <c>int</c> value.</summary>
    private static int ParseInt(string value) =>
        int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);

    /// <summary>Parses a <c>bool</c> value.</summary>
    private static bool ParseBool(string value) =>
        bool.Parse(value.Trim());

    /// <summary>Parses a quoted string value.</summary>
    private static string UnquoteString(string value)
    {
        value = value.Trim();
        // The value must start and end with a double quote, so an unquoted string value causes a
        // FormatException.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            throw new FormatException("String values must be wrapped in <>.");

        // Escaped quotes are turned back into quotes first, then escaped backslashes into single
        // backslashes.
        return value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
    }
}
