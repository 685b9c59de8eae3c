/*
 * Parses strings into key gestures made of an optional modifier part ending at the first space,
 * followed by space-separated key names. A single key yields an ordinary KeyGesture, and any other
 * count yields a KeySequenceGesture. In both cases the original string is kept as the display
 * text.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.SyntaxBox;

/// <summary>
///     Converts instances of other types to and from a <see cref="KeySequenceGesture" />.
/// </summary>
public class KeySequenceConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType) =>
        sourceType == typeof(string);

    public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
    {
        #region Sanity Checks

        if (value == null)
        {
            throw new System.ArgumentNullException("value");
        }

        if (value is not string v)
        {
            throw new ArgumentException("Cannot convert non-strings.", "value");
        }

        #endregion

        var modifiers = ModifierKeys.None;

        // For example "Ctrl+Shift K D" gives modifier text "Ctrl+Shift " and keys K and D; a
        // leading space at index 0 skips modifier parsing.
        var spcIndex = v.IndexOf(' ');
        if (spcIndex > 0)
        {
            var modifierString = v.Substring(0, spcIndex + 1);
            modifiers = (ModifierKeys)new ModifierKeysConverter().ConvertFrom(context!, culture, modifierString)!;
        }

        // With no space spcIndex is -1, so this takes the whole string as keys.
        var realKeys = v.Substring(spcIndex + 1, v.Length - spcIndex - 1);

        var keyConv = new KeyConverter();
        var keys = realKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => (Key)keyConv.ConvertFrom(context!, culture, x)!).ToList();

        // Only exactly one key becomes a plain KeyGesture; zero or several keys become a sequence.
        if (keys.Count != 1)
        {
            return new KeySequenceGesture(modifiers, keys, v);
        }

        return new KeyGesture(keys.ElementAt(0), modifiers, v);
    }
}
