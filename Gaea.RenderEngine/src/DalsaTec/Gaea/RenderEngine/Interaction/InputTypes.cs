/*
 * Defines the two event records the host feeds into InputState and InteractionSystem. Pointer
 * events carry position, motion, wheel, buttons and modifiers, and key events carry a key,
 * modifiers and an optional character.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Input event from the host application (pointer or scroll).
/// </summary>
public readonly struct PointerEvent
{
    public readonly PointerEventType Type;
    /// <summary>
    /// Identifies the pointer across Down, Move and Up; InteractionSystem routes moves and releases
    /// only when this id matches the capturing one.
    /// </summary>
    public readonly int PointerId;
    public readonly Vector2 ScreenPosPx;
    public readonly Vector2 DeltaPx;
    public readonly float WheelDelta;
    /// <summary>
    /// The full set of buttons held at the time of the event, not just the one that changed;
    /// InteractionSystem tests it for equality with Left.
    /// </summary>
    public readonly PointerButtons Buttons;
    public readonly Modifiers Modifiers;

    public PointerEvent(
        PointerEventType type,
        int pointerId,
        Vector2 screenPosPx,
        Vector2 deltaPx,
        float wheelDelta,
        PointerButtons buttons,
        Modifiers modifiers)
    {
        Type = type;
        PointerId = pointerId;
        ScreenPosPx = screenPosPx;
        DeltaPx = deltaPx;
        WheelDelta = wheelDelta;
        Buttons = buttons;
        Modifiers = modifiers;
    }
}

/// <summary>
/// Keyboard input event from the host application.
/// </summary>
public readonly struct KeyEvent
{
    public readonly KeyEventType Type;
    public readonly Key Key;
    public readonly Modifiers Modifiers;
    /// <summary>
    /// Defaults to '\0' when the event carries no character.
    /// </summary>
    public readonly char Char;

    public KeyEvent(
        KeyEventType type,
        Key key,
        Modifiers modifiers,
        char charUtf32 = '\0')
    {
        Type = type;
        Key = key;
        Modifiers = modifiers;
        Char = charUtf32;
    }
}
