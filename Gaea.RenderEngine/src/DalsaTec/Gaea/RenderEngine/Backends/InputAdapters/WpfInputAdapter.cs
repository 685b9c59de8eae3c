/*
 * Turns WPF mouse, keyboard and text events on one element into engine PointerEvent and KeyEvent
 * values and queues them. They reach a ViewportController only when ProcessPending is called with
 * a RenderContext. The constructor subscribes to the element's events, and Dispose removes the
 * same handlers. Positions are converted from device-independent units to framebuffer pixels
 * through the injected DPI-scale delegates. The last position and button state are kept so that
 * moves and releases carry a delta. A press focuses the element and captures the mouse, and
 * releasing every button releases capture.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMouse = System.Windows.Input.Mouse;
using WpfKey = System.Windows.Input.Key;

namespace DalsaTec.Gaea.RenderEngine.Backends.InputAdapters;

/// <summary>
/// Adapts WPF input events into render engine pointer and key events
/// and forwards them to a <see cref="Interaction.ViewportController"/>.
/// 
/// Designed to be EDITOR-AGNOSTIC:
/// - Works without editor types.
/// - Converts WPF coordinates into framebuffer pixels using injected delegates.
/// </summary>
public sealed class WpfInputAdapter : IInputAdapter, IDisposable
{
    private readonly UIElement m_Element;
    private readonly ViewportController m_Controller;
    private readonly SceneModel m_Scene;
    private readonly Func<RenderContext?> m_GetRenderContext;
    private readonly Func<double> m_GetDpiScaleX;
    private readonly Func<double> m_GetDpiScaleY;
    /// <summary>
    /// When true, every queued event also calls InvalidateVisual on the element, so input alone
    /// requests a repaint.
    /// </summary>
    private readonly bool m_InvalidateOnInput;

    /// <summary>
    /// Set by a button press and cleared once left, middle and right are all released. While false,
    /// mouse moves are dropped and a lost capture does not reset state.
    /// </summary>
    private bool m_Hovering;
    /// <summary>
    /// Pointer and key events wait in separate lists until ProcessPending drains them.
    /// </summary>
    private readonly List<PointerEvent> m_pending = new();
    private readonly List<KeyEvent> m_pendingKeys = new();
    /// <summary>
    /// Last position in framebuffer pixels; the next move or release measures its delta from here.
    /// </summary>
    private Vector2 m_LastPosPx;
    private PointerButtons m_LastButtons;


    public WpfInputAdapter(
        UIElement element,
        ViewportController controller,
        SceneModel scene,
        Func<RenderContext?> getRenderContext,
        Func<double> getDpiScaleX,
        Func<double> getDpiScaleY,
        bool invalidateOnInput = false)
    {
        m_Element = element;
        m_Controller = controller;
        m_Scene = scene;
        m_GetRenderContext = getRenderContext;
        m_GetDpiScaleX = getDpiScaleX;
        m_GetDpiScaleY = getDpiScaleY;
        // Seeds position and buttons from the global mouse state, so the DPI delegates must
        // already be callable when the adapter is built.
        m_LastPosPx = ToPxVector2();
        m_LastButtons = ToPointerButtons();

        element.MouseMove += OnMouseMove;
        element.MouseDown += OnMouseDown;
        element.MouseUp += OnMouseUp;
        element.MouseWheel += OnMouseWheel;
        element.MouseEnter += OnMouseEnter;
        element.MouseLeave += OnMouseLeave;

        element.KeyDown += OnKeyDown;
        element.KeyUp += OnKeyUp;
        element.TextInput += OnTextInput;

        element.LostKeyboardFocus += OnLostKeyboardFocus;
        element.LostMouseCapture += OnLostMouseCapture;
        m_InvalidateOnInput = invalidateOnInput;
    }

    /// <summary>
    /// Removes exactly the handlers added in the constructor and drops queued events without
    /// calling the controller.
    /// </summary>
    public void Dispose()
    {
        m_Element.MouseMove -= OnMouseMove;
        m_Element.MouseDown -= OnMouseDown;
        m_Element.MouseUp -= OnMouseUp;
        m_Element.MouseWheel -= OnMouseWheel;
        m_Element.MouseEnter -= OnMouseEnter;
        m_Element.MouseLeave -= OnMouseLeave;

        m_Element.KeyDown -= OnKeyDown;
        m_Element.KeyUp -= OnKeyUp;
        m_Element.TextInput -= OnTextInput;

        m_Element.LostKeyboardFocus -= OnLostKeyboardFocus;
        m_Element.LostMouseCapture -= OnLostMouseCapture;

        m_pending.Clear();
        m_pendingKeys.Clear();
    }

    private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ResetState();
    private void OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        // Only a capture lost during a press resets state. OnMouseUp clears m_Hovering before
        // releasing capture, so that release is ignored here and does not empty the queue or reset
        // the controller.
        if (!m_Hovering)
            return;

        ResetState();
    }

    /// <summary>Clears queued input and resets hover/button state.</summary>
    internal void ResetState()
    {
        m_pending.Clear();
        m_pendingKeys.Clear();
        m_Hovering = false;
        m_LastButtons = PointerButtons.None;
        m_LastPosPx = ToPxVector2();
        // The controller's own input state is reset after the local queues are emptied, so callers
        // need only this one call.
        m_Controller.ResetInput();
    }

    // -------------------------
    // Event handlers
    // -------------------------

    private void OnMouseEnter(object sender, MouseEventArgs e)
    {
        // Enter and Leave carry a zero delta but refresh the stored position and buttons, so later
        // deltas start from where the pointer crossed the edge.
        m_LastPosPx = ToPxVector2(e);
        m_LastButtons = ToPointerButtons(e);

        var ev = new PointerEvent(
            type: PointerEventType.Enter,
            pointerId: 0,
            screenPosPx: m_LastPosPx,
            deltaPx: Vector2.Zero,
            wheelDelta: 0f,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        Enqueue(in ev);
    }

    private void OnMouseLeave(object sender, MouseEventArgs e)
    {
        m_LastPosPx = ToPxVector2(e);
        m_LastButtons = ToPointerButtons(e);

        var ev = new PointerEvent(
            type: PointerEventType.Leave,
            pointerId: 0,
            screenPosPx: m_LastPosPx,
            deltaPx: Vector2.Zero,
            wheelDelta: 0f,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        Enqueue(in ev);
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Without a press in progress, moves are discarded, so only drags reach the controller.
        if (!m_Hovering)
            return;

        var posPx = ToPxVector2(e);
        var deltaPx = posPx - m_LastPosPx;
        m_LastPosPx = posPx;
        m_LastButtons = ToPointerButtons(e);

        var ev = new PointerEvent(
            type: PointerEventType.Move,
            pointerId: 0,
            screenPosPx: posPx,
            deltaPx: deltaPx,
            wheelDelta: 0f,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        Enqueue(in ev);
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        m_Hovering = true;
        // Focus is taken only if the element allows it, so key events can reach it after a click.
        if (m_Element.Focusable)
            m_Element.Focus();
        // Capture keeps moves and the release coming to this element even when the pointer leaves
        // it during a drag.
        m_Element.CaptureMouse();

        var posPx = ToPxVector2(e);
        // A press reports zero delta and resets the reference position for the moves that follow.
        var deltaPx = Vector2.Zero;
        m_LastPosPx = posPx;
        m_LastButtons = ToPointerButtons(e);

        var ev = new PointerEvent(
            type: PointerEventType.Down,
            pointerId: 0,
            screenPosPx: posPx,
            deltaPx: deltaPx,
            wheelDelta: 0f,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        Enqueue(in ev);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Button states here are those after this release, so all three Released means the last
        // held button went up. Releasing one of two held buttons keeps the drag going.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Released
            && e.MiddleButton == System.Windows.Input.MouseButtonState.Released
            && e.RightButton == System.Windows.Input.MouseButtonState.Released)
        {
            m_Hovering = false;
            if (m_Element.IsMouseCaptured)
                m_Element.ReleaseMouseCapture();
        }

        // The Up reports the movement since the previous event as its delta, plus the buttons
        // still held, which are None after a full release.
        var posPx = ToPxVector2(e);
        var deltaPx = posPx - m_LastPosPx;
        m_LastPosPx = posPx;
        m_LastButtons = ToPointerButtons(e);

        var ev = new PointerEvent(
            type: PointerEventType.Up,
            pointerId: 0,
            screenPosPx: posPx,
            deltaPx: deltaPx,
            wheelDelta: 0f,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        if (e.LeftButton == System.Windows.Input.MouseButtonState.Released
            && e.MiddleButton == System.Windows.Input.MouseButtonState.Released
            && e.RightButton == System.Windows.Input.MouseButtonState.Released)
        {
            m_Hovering = false;
        }

        Enqueue(in ev);
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var posPx = ToPxVector2(e);
        m_LastButtons = ToPointerButtons(e);

        // For example, a Delta of −240 yields −2 notches. The stored position is left unchanged by
        // wheel events.
        float wheel = e.Delta / 120f; // WPF convention: 120 per notch

        var ev = new PointerEvent(
            type: PointerEventType.Wheel,
            pointerId: 0,
            screenPosPx: posPx,
            deltaPx: Vector2.Zero,
            wheelDelta: wheel,
            buttons: m_LastButtons,
            modifiers: ToModifiers());

        Enqueue(in ev);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Down and Up carry no character; typed text arrives separately as a Char event from
        // OnTextInput.
        var k = ToKey(e);

        var ev = new KeyEvent(
            type: KeyEventType.Down,
            key: k,
            modifiers: ToModifiers(),
            charUtf32: '\0');

        Enqueue(in ev);
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        var k = ToKey(e);

        var ev = new KeyEvent(
            type: KeyEventType.Up,
            key: k,
            modifiers: ToModifiers(),
            charUtf32: '\0');

        Enqueue(in ev);
    }

    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        // Empty compositions produce no event.
        if (string.IsNullOrEmpty(e.Text))
            return;

        // e.Text may contain multiple chars (paste); only the first char is sent.
        char ch = e.Text[0];

        // Char events use Key.Unknown, so consumers tell them apart by type and character.
        var ev = new KeyEvent(
            type: KeyEventType.Char,
            key: Interaction.Key.Unknown,
            modifiers: ToModifiers(),
            charUtf32: ch);

        Enqueue(in ev);
    }

    // -------------------------
    // Queue management
    // -------------------------

    private void Enqueue(in PointerEvent ev)
    {
        // Handlers only append here; nothing reaches the controller until ProcessPending runs.
        m_pending.Add(ev);

        if (m_InvalidateOnInput)
            m_Element.InvalidateVisual();
    }

    private void Enqueue(in KeyEvent ev)
    {
        m_pendingKeys.Add(ev);

        if (m_InvalidateOnInput)
            m_Element.InvalidateVisual();
    }

    /// <summary>
    /// Consume and process pending events using the given <see cref="RenderContext"/>:
    /// - batches MOVE events (summing deltas)
    /// - applies the latest button state to the batched MOVE
    /// </summary>
    public void ProcessPending(RenderContext? rc)
    {
        // Holds a run of consecutive moves merged into one. It is flushed before any other pointer
        // event, so the original order is kept.
        PointerEvent? pendingMove = null;
        for (int i = 0; i < m_pending.Count; i++)
        {
            var ev = m_pending[i];

            if (ev.Type != PointerEventType.Move)
            {
                if (pendingMove.HasValue)
                {
                    var move = pendingMove.Value;
                    m_Controller.ProcessPointer(m_Scene, rc, in move);
                    pendingMove = null;
                }

                m_Controller.ProcessPointer(m_Scene, rc, in ev);
                continue;
            }

            if (pendingMove == null)
            {
                pendingMove = ev;
                continue;
            }

            // Merging keeps the latest position, buttons and modifiers and sums the deltas. Moves
            // with deltas (2,0) and (3,1) become one move at the second position with delta (5,1).
            var acc = pendingMove.Value;
            pendingMove = new PointerEvent(
                type: PointerEventType.Move,
                pointerId: ev.PointerId,
                screenPosPx: ev.ScreenPosPx,
                deltaPx: acc.DeltaPx + ev.DeltaPx,
                wheelDelta: 0f,
                buttons: ev.Buttons,
                modifiers: ev.Modifiers);
        }

        // A run of moves at the end of the queue is sent after the loop.
        if (pendingMove.HasValue)
        {
            var lastMove = pendingMove.Value;
            m_Controller.ProcessPointer(m_Scene, rc, in lastMove);
        }

        m_pending.Clear();

        // Keys are handled after every pointer event in the batch, so a key pressed between two
        // clicks is seen after both.
        for (int i = 0; i < m_pendingKeys.Count; i++)
        {
            var ev = m_pendingKeys[i];
            m_Controller.ProcessKey(m_Scene, rc, in ev);
        }

        m_pendingKeys.Clear();
    }

    // -------------------------
    // Conversion helpers
    // -------------------------

    private static Modifiers ToModifiers()
    {
        var mods = Modifiers.None;
        // Modifiers come from the live keyboard state when the handler runs, not from the event
        // arguments, and the Windows key is not reported.
        var wpfMods = WpfKeyboard.Modifiers;

        if ((wpfMods & ModifierKeys.Shift) != 0) mods |= Modifiers.Shift;
        if ((wpfMods & ModifierKeys.Control) != 0) mods |= Modifiers.Ctrl;
        if ((wpfMods & ModifierKeys.Alt) != 0) mods |= Modifiers.Alt;

        return mods;
    }

    /// <summary>
    /// Converts WPF element position (DIPs) into framebuffer pixels.
    /// Uses injected DPI scale functions.
    /// </summary>
    private Vector2 ToPxVector2() => ToPxVector2(null);

    private Vector2 ToPxVector2(MouseEventArgs? e)
    {
        // With no event arguments, the current mouse position is read instead. Each axis is scaled
        // separately, so x = 100 at a scale of 1.5 gives 150 pixels.
        var p = e != null ? e.GetPosition(m_Element) : WpfMouse.GetPosition(m_Element);
        return new Vector2(
            (float)(p.X * m_GetDpiScaleX()),
            (float)(p.Y * m_GetDpiScaleY()));
    }

    private static PointerButtons ToPointerButtons() => ToPointerButtons(null);

    private static PointerButtons ToPointerButtons(MouseEventArgs? e)
    {
        // A null argument falls back to the global mouse button state.
        var leftButton = e?.LeftButton ?? WpfMouse.LeftButton;
        var rightButton = e?.RightButton ?? WpfMouse.RightButton;
        var middleButton = e?.MiddleButton ?? WpfMouse.MiddleButton;

        var buttons = PointerButtons.None;

        if (leftButton == System.Windows.Input.MouseButtonState.Pressed) buttons |= PointerButtons.Left;
        if (rightButton == System.Windows.Input.MouseButtonState.Pressed) buttons |= PointerButtons.Right;
        if (middleButton == System.Windows.Input.MouseButtonState.Pressed) buttons |= PointerButtons.Middle;

        return buttons;
    }

    /// <summary>
    /// Left and right variants of Shift, Ctrl and Alt collapse into one key each. Any key not
    /// listed here and not matched by the ranges in ToKey becomes Unknown.
    /// </summary>
    private static readonly Dictionary<WpfKey, Interaction.Key> WpfMappedKeys = new()
    {
        [WpfKey.Space] = Interaction.Key.Space,
        [WpfKey.Enter] = Interaction.Key.Enter,
        [WpfKey.Escape] = Interaction.Key.Escape,
        [WpfKey.Tab] = Interaction.Key.Tab,
        [WpfKey.Back] = Interaction.Key.Backspace,
        [WpfKey.Left] = Interaction.Key.Left,
        [WpfKey.Right] = Interaction.Key.Right,
        [WpfKey.Up] = Interaction.Key.Up,
        [WpfKey.Down] = Interaction.Key.Down,
        [WpfKey.LeftShift] = Interaction.Key.Shift,
        [WpfKey.RightShift] = Interaction.Key.Shift,
        [WpfKey.LeftCtrl] = Interaction.Key.Ctrl,
        [WpfKey.RightCtrl] = Interaction.Key.Ctrl,
        [WpfKey.LeftAlt] = Interaction.Key.Alt,
        [WpfKey.RightAlt] = Interaction.Key.Alt,
        [WpfKey.PageUp] = Interaction.Key.PageUp,
        [WpfKey.PageDown] = Interaction.Key.PageDown,
        [WpfKey.Home] = Interaction.Key.Home,
        [WpfKey.End] = Interaction.Key.End,
        [WpfKey.Insert] = Interaction.Key.Insert,
        [WpfKey.Delete] = Interaction.Key.Delete
    };

    private static Interaction.Key ToKey(KeyEventArgs e)
    {
        // WPF reports Alt and F10 as System and holds the real key in SystemKey.
        var wpfKey = e.Key == WpfKey.System ? e.SystemKey : e.Key;
        var v = (int)wpfKey;
        // Letters, digits and F1–F12 map by offset, which relies on both enums keeping these
        // ranges contiguous and in the same order; Key.C is A + 2 in each.
        if (v >= (int)WpfKey.A && v <= (int)WpfKey.Z)
            return Interaction.Key.A + (v - (int)WpfKey.A);

        if (v >= (int)WpfKey.D0 && v <= (int)WpfKey.D9)
            return Interaction.Key.Num0 + (v - (int)WpfKey.D0);

        // For example, F5 sits four past F1 and maps to Interaction.Key.F1 + 4. Keys beyond F12
        // fall through to the table.
        if (v >= (int)WpfKey.F1 && v <= (int)WpfKey.F12)
            return Interaction.Key.F1 + (v - (int)WpfKey.F1);

        // A bare System value left after the swap above is still mapped to Alt here.
        if (v == (int)WpfKey.System)
            return Interaction.Key.Alt;

        // Keys missing from the table return Unknown instead of throwing.
        return WpfMappedKeys.GetValueOrDefault(wpfKey, Interaction.Key.Unknown);
    }
}
