/*
 * Translates OpenTK window mouse and keyboard callbacks into engine PointerEvent and KeyEvent
 * values and hands them to a ViewportController along with the scene and a render context. Each
 * handler reads the cursor position and modifier keys from the window, updates the stored previous
 * position and held-button mask, builds one event and routes it through Dispatch or DispatchKey.
 * In immediate mode the controller runs inside the window callback. In deferred mode events queue
 * until ProcessPending supplies a render context, and Dispose must run to detach the window
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.GraphicsLibraryFramework;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;
using OtkMouseButton = OpenTK.Windowing.GraphicsLibraryFramework.MouseButton;
using OtkKeys = OpenTK.Windowing.GraphicsLibraryFramework.Keys;
using VModifiers = DalsaTec.Gaea.RenderEngine.Interaction.Modifiers;

namespace DalsaTec.Gaea.RenderEngine.Backends.InputAdapters;

public sealed class OpenTkInputAdapter : IInputAdapter
{
    /// <summary>
    /// Lookup for keys outside the letter, digit and F1–F12 ranges that MapKey handles
    /// arithmetically; left and right Shift, Control and Alt each collapse to one engine key, and
    /// anything absent maps to Key.Unknown.
    /// </summary>
    private static readonly Dictionary<OtkKeys, Key> KeyMap = new()
    {
        { OtkKeys.Space, Key.Space }, { OtkKeys.Enter, Key.Enter }, { OtkKeys.Escape, Key.Escape },
        { OtkKeys.Tab, Key.Tab }, { OtkKeys.Backspace, Key.Backspace },
        { OtkKeys.Left, Key.Left }, { OtkKeys.Right, Key.Right }, { OtkKeys.Up, Key.Up }, { OtkKeys.Down, Key.Down },
        { OtkKeys.LeftShift, Key.Shift }, { OtkKeys.RightShift, Key.Shift },
        { OtkKeys.LeftControl, Key.Ctrl }, { OtkKeys.RightControl, Key.Ctrl },
        { OtkKeys.LeftAlt, Key.Alt }, { OtkKeys.RightAlt, Key.Alt },
        { OtkKeys.PageUp, Key.PageUp }, { OtkKeys.PageDown, Key.PageDown },
        { OtkKeys.Home, Key.Home }, { OtkKeys.End, Key.End },
        { OtkKeys.Insert, Key.Insert }, { OtkKeys.Delete, Key.Delete },
    };

    GameWindow _window;
    ViewportController _controller;
    SceneModel _scene;
    Func<RenderContext> _getRenderContext;
    /// <summary>
    /// Previous cursor position, used to compute the delta carried by Move, Down and Up events.
    /// </summary>
    Vector2 _lastMousePos;
    /// <summary>
    /// Held-button flags, set on Down and cleared on Up, and attached to every pointer event so
    /// handlers can see drag state.
    /// </summary>
    PointerButtons _buttonsDown;
    bool _deferred;
    List<PointerEvent> _pendingPointer = new();
    List<KeyEvent> _pendingKeys = new();

    /// <summary>
    /// Subscribes the handlers to the window, which then keeps this adapter referenced until
    /// Dispose removes them.
    /// </summary>
    public OpenTkInputAdapter(GameWindow window, ViewportController controller, SceneModel scene,
        Func<RenderContext> getRenderContext, bool deferEvents = false)
    {
        _window = window;
        _controller = controller;
        _scene = scene;
        _getRenderContext = getRenderContext;
        _deferred = deferEvents;
        _lastMousePos = GetMousePos();

        window.MouseMove += OnMouseMove;
        window.MouseDown += OnMouseDown;
        window.MouseUp += OnMouseUp;
        window.MouseWheel += OnMouseWheel;
        window.KeyDown += OnKeyDown;
        window.KeyUp += OnKeyUp;
        window.TextInput += OnTextInput;
        window.MouseEnter += OnMouseEnter;
        window.MouseLeave += OnMouseLeave;
    }

    /// <summary>
    /// Removes exactly the handlers added in the constructor, so a handler added there must also be
    /// removed here.
    /// </summary>
    public void Dispose()
    {
        _window.MouseMove -= OnMouseMove;
        _window.MouseDown -= OnMouseDown;
        _window.MouseUp -= OnMouseUp;
        _window.MouseWheel -= OnMouseWheel;
        _window.KeyDown -= OnKeyDown;
        _window.KeyUp -= OnKeyUp;
        _window.TextInput -= OnTextInput;
        _window.MouseEnter -= OnMouseEnter;
        _window.MouseLeave -= OnMouseLeave;
    }

    void OnMouseMove(MouseMoveEventArgs e)
    {
        // The delta is the change since the last handled pointer event: moving from (100, 50) to
        // (104, 47) gives (4, -3).
        Vector2 pos = GetMousePos();
        Vector2 delta = pos - _lastMousePos;
        _lastMousePos = pos;
        PointerEvent evt = new(PointerEventType.Move, 0, pos, delta, 0, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnMouseEnter()
    {
        // Resetting the previous position on entry keeps the first Move after the cursor re-enters
        // from carrying a jump across the window.
        Vector2 pos = GetMousePos();
        _lastMousePos = pos;
        PointerEvent evt = new(PointerEventType.Enter, 0, pos, Vector2.Zero, 0, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnMouseLeave()
    {
        Vector2 pos = GetMousePos();
        _lastMousePos = pos;
        PointerEvent evt = new(PointerEventType.Leave, 0, pos, Vector2.Zero, 0, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnMouseDown(MouseButtonEventArgs e)
    {
        // The flag is set before the event is built, so a Down event's mask already includes the
        // pressed button; buttons other than left, right and middle map to None and leave the mask
        // unchanged.
        _buttonsDown |= MapButton(e.Button);
        Vector2 pos = GetMousePos();
        Vector2 delta = pos - _lastMousePos;
        _lastMousePos = pos;
        PointerEvent evt = new(PointerEventType.Down, 0, pos, delta, 0, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnMouseUp(MouseButtonEventArgs e)
    {
        // Clearing first means an Up event's mask no longer contains the released button.
        _buttonsDown &= ~MapButton(e.Button);
        Vector2 pos = GetMousePos();
        Vector2 delta = pos - _lastMousePos;
        _lastMousePos = pos;
        PointerEvent evt = new(PointerEventType.Up, 0, pos, delta, 0, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnMouseWheel(MouseWheelEventArgs e)
    {
        Vector2 pos = GetMousePos();
        // Wheel events carry the vertical scroll offset and a zero delta, and they leave the
        // previous position untouched.
        PointerEvent evt = new(PointerEventType.Wheel, 0, pos, Vector2.Zero, e.OffsetY, _buttonsDown, GetModifiers());
        Dispatch(in evt);
    }

    void OnKeyDown(KeyboardKeyEventArgs e)
    {
        // Auto-repeat presses are dropped so a held key yields a single Down, while Up has no such
        // filter.
        if (e.IsRepeat)
        {
            return;
        }

        Key mapped = MapKey(e.Key);
        KeyEvent evt = new(KeyEventType.Down, mapped, GetModifiers());
        DispatchKey(in evt);
    }

    void OnKeyUp(KeyboardKeyEventArgs e)
    {
        Key mapped = MapKey(e.Key);
        KeyEvent evt = new(KeyEventType.Up, mapped, GetModifiers());
        DispatchKey(in evt);
    }

    void OnTextInput(TextInputEventArgs e)
    {
        // Null or empty text produces no event; only the first character is forwarded, as a Char
        // event with Key.Unknown.
        if (e.AsString is not { Length: > 0 } s)
        {
            return;
        }

        char c = s[0];
        KeyEvent evt = new(KeyEventType.Char, Key.Unknown, _controller.Input.Modifiers, c);
        DispatchKey(in evt);
    }

    void Dispatch(in PointerEvent evt)
    {
        if (_deferred)
        {
            _pendingPointer.Add(evt);
        }
        else
        {
            // The render context is fetched through the callback for every event, so each event
            // sees the current one.
            RenderContext rc = _getRenderContext();
            _controller.ProcessPointer(_scene, rc, in evt);
        }
    }

    void DispatchKey(in KeyEvent evt)
    {
        if (_deferred)
        {
            _pendingKeys.Add(evt);
        }
        else
        {
            RenderContext rc = _getRenderContext();
            _controller.ProcessKey(_scene, rc, in evt);
        }
    }

    /// <summary>
    /// Replays all queued pointer events, then all queued key events, each group in arrival order,
    /// so pointer and key events that were interleaved lose their mutual order. Both lists are
    /// cleared afterwards so each event is processed once.
    /// </summary>
    void DrainWith(RenderContext rc)
    {
        for (int i = 0; i < _pendingPointer.Count; i++)
        {
            PointerEvent evt = _pendingPointer[i];
            _controller.ProcessPointer(_scene, rc, in evt);
        }

        _pendingPointer.Clear();
        for (int j = 0; j < _pendingKeys.Count; j++)
        {
            KeyEvent evt = _pendingKeys[j];
            _controller.ProcessKey(_scene, rc, in evt);
        }

        _pendingKeys.Clear();
    }

    public void ProcessPending(RenderContext rc)
    {
        if (!_deferred)
        {
            return;
        }

        DrainWith(rc);
    }

    VModifiers GetModifiers()
    {
        // Modifiers come from the polled keyboard state at callback time, with left and right
        // variants treated alike.
        KeyboardState kb = _window.KeyboardState;
        VModifiers m = VModifiers.None;
        if (kb.IsKeyDown(OtkKeys.LeftShift) || kb.IsKeyDown(OtkKeys.RightShift))
        {
            m |= VModifiers.Shift;
        }

        if (kb.IsKeyDown(OtkKeys.LeftControl) || kb.IsKeyDown(OtkKeys.RightControl))
        {
            m |= VModifiers.Ctrl;
        }

        if (kb.IsKeyDown(OtkKeys.LeftAlt) || kb.IsKeyDown(OtkKeys.RightAlt))
        {
            m |= VModifiers.Alt;
        }

        return m;
    }

    Vector2 GetMousePos()
    {
        return new Vector2(_window.MousePosition.X, _window.MousePosition.Y);
    }

    static PointerButtons MapButton(OtkMouseButton b)
    {
        return b switch
        {
            OtkMouseButton.Left => PointerButtons.Left,
            OtkMouseButton.Right => PointerButtons.Right,
            OtkMouseButton.Middle => PointerButtons.Middle,
            _ => PointerButtons.None,
        };
    }

    static Key MapKey(OtkKeys k)
    {
        // Relies on letters, digits and F1–F12 being contiguous in both enums: OtkKeys.C is two
        // past A, so it maps to Key.A + 2.
        if (k >= OtkKeys.A && k <= OtkKeys.Z)
        {
            return Key.A + (k - OtkKeys.A);
        }

        if (k >= OtkKeys.D0 && k <= OtkKeys.D9)
        {
            return Key.D0 + (k - OtkKeys.D0);
        }

        if (k >= OtkKeys.F1 && k <= OtkKeys.F12)
        {
            return Key.F1 + (k - OtkKeys.F1);
        }

        return KeyMap.TryGetValue(k, out Key mapped) ? mapped : Key.Unknown;
    }
}
