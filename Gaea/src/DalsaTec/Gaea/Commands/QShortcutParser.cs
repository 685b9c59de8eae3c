namespace DalsaTec.Gaea.Commands;

using System;
using System.Windows.Input;

public static class QShortcutParser {
    /// <summary>
    /// Null or blank text gives an empty shortcut rather than an error, so an unset shortcut in
    /// markup means none.
    /// </summary>
    public static QShortcut Parse(string text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return default;
        }

        // e.g. "Ctrl+Shift+Enter" -> ["Ctrl","Shift","Enter"]
        string[] parts = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // The split drops a '+' key, so a trailing '+' after a separator (or alone) is put back.
        string trimmed = text.TrimEnd();
        if (trimmed == "+" || (trimmed.EndsWith('+') && trimmed[..^1].TrimEnd().EndsWith('+'))) {
            parts = [.. parts, "+"];
        }
        // Modifiers and the key may appear in any order. When several keys are given, the last one
        // wins.
        var modifiers = ModifierKeys.None;
        Key key = Key.None;

        foreach (string part in parts) {
            switch (part.ToLowerInvariant()) {
                case "ctrl":
                case "control":
                    modifiers |= ModifierKeys.Control;
                    break;
                case "shift":
                    modifiers |= ModifierKeys.Shift;
                    break;
                case "alt":
                    modifiers |= ModifierKeys.Alt;
                    break;
                case "windows":
                case "win":
                    modifiers |= ModifierKeys.Windows;
                    break;

                // some key aliases
                case "enter": key = Key.Enter; break;
                case "esc": key = Key.Escape; break;
                case "del": key = Key.Delete; break;
                case "pgup":
                case "pageup": key = Key.PageUp; break;
                case "pgdn":
                case "pagedown": key = Key.PageDown; break;

                // A literal '+' key is restored after the split above; "plus" works too.
                case "plus":
                case "+": key = Key.OemPlus; break;
                case "minus":
                case "-": key = Key.OemMinus; break;
                case "backspace": key = Key.Back; break;
                case ",": key = Key.OemComma; break;
                case ".": key = Key.OemPeriod; break;
                case "/": key = Key.OemQuestion; break;
                case ";": key = Key.OemSemicolon; break;
                case "'": key = Key.OemQuotes; break;
                case "[": key = Key.OemOpenBrackets; break;
                case "]": key = Key.OemCloseBrackets; break;
                case "\\": key = Key.OemPipe; break;
                case "`": key = Key.OemTilde; break;

                default:
                    // Any other word must be a Key enum name, ignoring case, such as "F5" or "a";
                    // anything else throws.
                    if (!Enum.TryParse(part, true, out key)) {
                        throw new ArgumentException($"Invalid shortcut key '{part}' in '{text}'.");
                    }
                    break;
            }
        }

        // Text made only of modifiers, such as "Ctrl+Shift", is rejected.
        if (key == Key.None) {
            throw new ArgumentException($"Shortcut '{text}' does not contain a key.");
        }

        return new QShortcut(key, modifiers);
    }
}
