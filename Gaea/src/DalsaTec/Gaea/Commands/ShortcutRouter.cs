namespace DalsaTec.Gaea.Commands;

using System.Windows;
using System.Windows.Input;
using Gaea.Core;

public sealed class ShortcutRouter(ActionRegistry registry) {
    public bool Handle(KeyEventArgs e) {
        // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // would otherwise never match.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        ModifierKeys mods = Keyboard.Modifiers;

        if (!registry.ExecuteShortcut(key, mods)) {
            return false;
        }

        // The event is marked handled only when a shortcut actually ran, so keys with no matching
        // shortcut keep bubbling.
        e.Handled = true;
        return true;
    }
}
