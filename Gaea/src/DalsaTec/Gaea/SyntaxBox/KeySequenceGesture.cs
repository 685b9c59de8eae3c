using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DalsaTec.Gaea.SyntaxBox;

/// <summary>
///     Represents a sequential series of one or more key gestures.
/// </summary>
public class KeySequenceGesture : KeyGesture
{
    private readonly ModifierKeys _modifiers;
    private readonly IList<Key> _keys;

    /// <summary>
    /// The base gesture gets Key.None; matching relies only on the overridden Matches using
    /// _modifiers and _keys.
    /// </summary>
    private KeySequenceGesture(string DisplayString)
        : base(Key.None, ModifierKeys.None, DisplayString)
    {
    }

    public KeySequenceGesture(ModifierKeys Modifiers, IList<Key> Keys, string DisplayString) : this(DisplayString)
    {
        this._modifiers = Modifiers;
        this._keys = Keys;
    }

    /// <summary>
    ///     The key sequence pointer.
    /// </summary>
    public int _pointer;

    /// <summary>
    ///     Returns true if this is equivalent to the specified input event args.
    /// </summary>
    /// <param name="targetElement">The object to verify against this.</param>
    /// <param name="inputEventArgs">The actual event to be verified against "this".</param>
    public override bool Matches(
        object? targetElement,
        InputEventArgs? inputEventArgs)
    {
        var keyEventArgs = inputEventArgs as KeyEventArgs;
        if (keyEventArgs == null)
        {
            return false;
        }

        // Auto-repeat is ignored, so holding a key neither advances nor resets the sequence.
        if (keyEventArgs.IsRepeat)
        {
            return false;
        }

        var eventModifiers = Keyboard.Modifiers;
        var eventKey = keyEventArgs.Key;

        // The same modifiers are required for every key. A mismatch restarts from the first key
        // without retesting this key as a new start. Keys must not be empty.
        if (eventModifiers != this._modifiers || eventKey != this._keys[this._pointer])
        {
            this._pointer = 0;
            return false;
        }

        // Even partial steps are marked handled so the keys don't reach the text box.
        keyEventArgs.Handled = true;

        this._pointer++;
        // For keys K, C: K sets the pointer to 1 and returns false; C brings it to 2, the count,
        // so it resets and matches.
        if (this._pointer < this._keys.Count)
        {
            return false;
        }

        this._pointer = 0;
        return true;
    }
}
