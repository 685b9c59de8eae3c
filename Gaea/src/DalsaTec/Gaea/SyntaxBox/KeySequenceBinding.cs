using System.Windows.Input;

namespace DalsaTec.Gaea.SyntaxBox;

/// <summary>
///     Represents the binding of an <see cref="KeySequenceGesture" />.
/// </summary>
public class KeySequenceBinding : InputBinding
{
    /// <summary>
    ///     Gets or sets the InputGesture for this InputBinding.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(KeySequenceConverter))]
    public override InputGesture Gesture
    {
        // Overridden only to attach KeySequenceConverter, so gesture strings in XAML can name
        // multi-key sequences.
        get => base.Gesture;
        set => base.Gesture = value;
    }
}
