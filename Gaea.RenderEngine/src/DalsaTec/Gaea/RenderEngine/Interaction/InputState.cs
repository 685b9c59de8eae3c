/*
 * Keeps the latest pointer and keyboard state built from host events so controllers can poll it
 * each frame. Pointer events overwrite position, buttons and modifiers and add to the deltas, and
 * key events add keys to or remove them from a set. The Consume methods return the wheel or pointer delta and
 * zero it, so each motion is used once.
 */
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Snapshot of current input state. Update via Apply/Reset. Controllers consume once per frame.
/// </summary>
public sealed class InputState
{
    public PointerButtons Buttons { get; private set; } = PointerButtons.None;
    public Modifiers Modifiers { get; private set; } = Modifiers.None;
    public Vector2 PointerPosPx { get; private set; } = Vector2.Zero;
    public Vector2 PointerDeltaPx { get; private set; } = Vector2.Zero;
    public float WheelDelta { get; private set; }

    /// <summary>
    /// A set, so repeated Down events for a held key leave a single entry and one Up releases it.
    /// </summary>
    private readonly HashSet<Key> _keysDown = new();
    public float ConsumeWheelDelta()
    {
        float w = WheelDelta;
        WheelDelta = 0f;
        return w;
    }
    
    public Vector2 ConsumePointerDeltaPx()
    {
        Vector2 d = PointerDeltaPx;
        PointerDeltaPx = Vector2.Zero;
        return d;
    }

    public bool IsKeyDown(Key key)
    {
        return _keysDown.Contains(key);
    }

    public bool IsButtonDown(PointerButtons button)
    {
        return (Buttons & button) != 0;
    }

    public void Apply(in PointerEvent e)
    {
        // The delta is added to while the buttons stay the same, so when several moves arrive
        // before a frame, all their motion remains; a press or release starts it afresh.
        PointerDeltaPx = e.Buttons == Buttons ? PointerDeltaPx + e.DeltaPx : e.DeltaPx;
        PointerPosPx = e.ScreenPosPx;
        Buttons = e.Buttons;
        Modifiers = e.Modifiers;
        // Only wheel events add to the wheel value; other events leave it as it is.
        WheelDelta += e.Type == PointerEventType.Wheel ? e.WheelDelta : 0f;
    }

    public void Apply(in KeyEvent e)
    {
        // Modifiers are taken from every key event, including types other than Down and Up, which
        // change nothing else.
        Modifiers = e.Modifiers;
        switch (e.Type)
        {
            case KeyEventType.Down:
                _keysDown.Add(e.Key);
                break;
            case KeyEventType.Up:
                _keysDown.Remove(e.Key);
                break;
        }
    }

    public void Reset()
    {
        // PointerPosPx is not cleared, so the last known cursor position survives a reset.
        _keysDown.Clear();
        Buttons = PointerButtons.None;
        Modifiers = Modifiers.None;
        PointerDeltaPx = Vector2.Zero;
        WheelDelta = 0f;
    }
}
