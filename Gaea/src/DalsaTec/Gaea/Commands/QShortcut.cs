namespace DalsaTec.Gaea.Commands;

using System.Collections.Generic;
using System.Windows.Input;

/// <summary>
/// A default value has Key.None and counts as "no shortcut"; modifiers must match exactly, so
/// Ctrl+S does not match Ctrl+Shift+S.
/// </summary>
public readonly record struct QShortcut(Key Key, ModifierKeys Modifiers = ModifierKeys.None) {
    public bool IsEmpty => Key == Key.None;

    public bool Matches(Key key, ModifierKeys modifiers)
        => Key == key && Modifiers == modifiers;

    public string GetDisplayString() {
        if (IsEmpty) {
            return string.Empty;
        }

        if (Modifiers != ModifierKeys.None) {
            // Modifiers always come in the fixed order Ctrl, Shift, Alt, Win, for example "Ctrl +
            // Shift + Enter".
            return $"{ModifiersToString(Modifiers)} + {KeyToString(Key)}";
        }

        return KeyToString(Key);
    }

    public override string ToString() => GetDisplayString();

    private static string ModifiersToString(ModifierKeys modifiers) {
        var parts = new List<string>();

        if (modifiers.HasFlag(ModifierKeys.Control)) {
            parts.Add("Ctrl");
        }

        if (modifiers.HasFlag(ModifierKeys.Shift)) {
            parts.Add("Shift");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt)) {
            parts.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Windows)) {
            parts.Add("Win");
        }

        return string.Join(" + ", parts);
    }

    private static string KeyToString(Key key) {
        // Punctuation keys are shown as their characters rather than their Oem enum names; any
        // other key uses its enum name.
        return key switch {
            Key.Enter => "Enter",
            Key.Escape => "Esc",
            Key.Delete => "Del",
            Key.Back => "Backspace",
            Key.PageDown => "PageDown",
            Key.PageUp => "PageUp",
            Key.OemPlus => "+",
            Key.OemMinus => "-",
            Key.OemComma => ",",
            Key.OemPeriod => ".",
            Key.OemQuestion => "/",
            Key.OemSemicolon => ";",
            Key.OemQuotes => "'",
            Key.OemOpenBrackets => "[",
            Key.OemCloseBrackets => "]",
            Key.OemPipe => "\\",
            Key.OemTilde => "`",
            _ => key.ToString()
        };
    }
}
