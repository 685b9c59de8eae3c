/*
 * Represents a keyboard shortcut as a key plus modifier flags, turns text such as "Ctrl+Shift+S"
 * into a shortcut and back into readable text, and runs actions on key presses. ShortcutRouter
 * hands each key event's key and the current modifiers to the registry. A default QShortcut, with
 * no key, stands for no shortcut.
 */
namespace DalsaTec.Gaea.Commands;

using System.Windows.Input;

public readonly record struct QShortcut(
    Key Key,
    ModifierKeys Modifiers = ModifierKeys.None
) {
    /// <summary>
    /// Key 0 is Key.None, the value in default(QShortcut) and in the result of parsing blank text.
    /// </summary>
    public bool IsEmpty => Key == (Key)0;

    /// <summary>
    /// Modifiers must be equal, not just contained, so Ctrl+Shift+S does not match a Ctrl+S
    /// shortcut.
    /// </summary>
    public bool Matches(
        Key key,
        ModifierKeys modifiers) =>
        Key == key && Modifiers == modifiers;

    public string GetDisplayString() {
        if (IsEmpty) {
            return "";
        }

        // Modifiers are always written in the order Ctrl, Shift, Alt, Win, so Shift+Ctrl+S
        // displays as "Ctrl + Shift + S".
        if (Modifiers != ModifierKeys.None) {
            return
                ModifiersToString(Modifiers)
                + " + "
                + KeyToString(Key);
        }

        return KeyToString(Key);
    }

    public override string ToString() =>
        GetDisplayString();

    private static string ModifiersToString(
        ModifierKeys modifiers) {
        List<string> parts = new();

        if ((modifiers & ModifierKeys.Control) != 0) {
            parts.Add("Ctrl");
        }

        if ((modifiers & ModifierKeys.Shift) != 0) {
            parts.Add("Shift");
        }

        if ((modifiers & ModifierKeys.Alt) != 0) {
            parts.Add("Alt");
        }

        if ((modifiers & ModifierKeys.Windows) != 0) {
            parts.Add("Win");
        }

        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Keys without an entry show their enum name, such as F5 or D1.
    /// </summary>
    private static string KeyToString(Key key) => key switch {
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

public static class QShortcutParser {
    public static QShortcut Parse(string text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return default;
        }

        // Parts are trimmed and empty parts dropped, so "ctrl + s" and "Ctrl+S" both give Key.S
        // with Control.
        string[] parts =
            text
                .Split('+',
                    StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries);

        string trimmed = text.TrimEnd();

        if (trimmed == "+" ||
            (trimmed.EndsWith('+') && trimmed[..^1].TrimEnd().EndsWith('+'))) {
            parts = parts.Append("+").ToArray();
        }

        ModifierKeys modifiers = ModifierKeys.None;
        Key key = Key.None;

        // Modifiers accumulate, while each key part replaces the one before, so "A+B" yields B.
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

                case "enter":
                    key = Key.Enter;
                    break;

                case "esc":
                    key = Key.Escape;
                    break;

                case "del":
                    key = Key.Delete;
                    break;

                case "pgup":
                case "pageup":
                    key = Key.PageUp;
                    break;

                case "pgdn":
                case "pagedown":
                    key = Key.PageDown;
                    break;

                case "plus":
                case "+":
                    key = Key.OemPlus;
                    break;

                case "minus":
                case "-":
                    key = Key.OemMinus;
                    break;

                case "backspace":
                    key = Key.Back;
                    break;

                case ",":
                    key = Key.OemComma;
                    break;

                case ".":
                    key = Key.OemPeriod;
                    break;

                case "/":
                    key = Key.OemQuestion;
                    break;

                case ";":
                    key = Key.OemSemicolon;
                    break;

                case "'":
                    key = Key.OemQuotes;
                    break;

                case "[":
                    key = Key.OemOpenBrackets;
                    break;

                case "]":
                    key = Key.OemCloseBrackets;
                    break;

                case "\\":
                    key = Key.OemPipe;
                    break;

                case "`":
                    key = Key.OemTilde;
                    break;

                default:
                    // Other names go to Enum.TryParse ignoring case, so "f5" gives Key.F5; an
                    // unknown name throws ArgumentException.
                    if (!Enum.TryParse(part, true, out key)) {
                        throw new ArgumentException(
                            $"Invalid shortcut key '{part}' in '{text}'.");
                    }

                    break;
            }
        }

        // Modifier-only text such as "Ctrl+Shift" has no key and throws.
        if (key == Key.None) {
            throw new ArgumentException(
                $"Shortcut '{text}' does not contain a key.");
        }

        return new QShortcut(key, modifiers);
    }
}

public sealed class ShortcutRouter {
    private readonly ActionRegistry _registry;

    public ShortcutRouter(
        ActionRegistry registry) {
        _registry = registry;
    }

    public bool Handle(KeyEventArgs e) {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F is
        // passed on as F with Alt.
        Key key =
            e.Key == Key.System
                ? e.SystemKey
                : e.Key;

        ModifierKeys modifiers =
            Keyboard.Modifiers;

        if (!_registry.ExecuteShortcut(
                key,
                modifiers)) {
            return false;
        }

        // Handled is set only when an action ran, so unmatched keys keep routing.
        e.Handled = true;
        return true;
    }
}
