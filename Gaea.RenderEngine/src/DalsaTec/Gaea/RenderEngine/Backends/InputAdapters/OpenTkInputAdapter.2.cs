/*
 * Turns OpenTK window mouse, keyboard and text events into engine PointerEvent and KeyEvent values
 * and passes them to a ViewportController, together with the scene and a render context fetched
 * for each event. The constructor subscribes nine handlers to the window, and Dispose removes the
 * same nine. The pointer handlers share lastPosition and the buttons mask, so each event carries
 * its movement since the previous event and the button state after the change. When deferEvents is
 * set, events go into two lists instead, and ProcessPending must be called to replay them. The
 * replay runs all pointer events first and then all key events, so the order between pointer and
 * key input is not kept.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;

namespace DalsaTec.Gaea.RenderEngine.Backends.InputAdapters
{
	/// <summary>
	/// IInputAdapter implementation backed by OpenTK's GameWindow / NativeWindow event glue.
	///
	/// Normalized vocabulary only — never exposes Keys/MouseButton/MouseEventArgs outside
	/// this class. Sticky pointer state: maintains PointerButtons as events arrive;
	/// modifiers are read from the window's keyboard state. Mouse coords are taken from
	/// the window as-is; no further transform is applied here.
	/// </summary>
	public sealed class OpenTkInputAdapter : IInputAdapter
	{
		/// <summary>
		/// The window is the event source, and it is also read on demand for the cursor position
		/// and the keyboard state.
		/// </summary>
		private readonly GameWindow window;
		private readonly ViewportController controller;
		private readonly SceneModel session;
		private readonly Func<RenderContext> getRenderContext;

		/// <summary>
		/// Move, Enter, Leave, Down and Up set this field; Wheel does not. Example: if lastPosition
		/// is (100,50) and the cursor is now at (104,47), the delta is (4,-3).
		/// </summary>
		private Vector2 lastPosition;
		/// <summary>
		/// Down ORs a flag into this mask and Up clears it; nothing else changes it, so held
		/// buttons stay set across Leave and Enter.
		/// </summary>
		private PointerButtons buttons = PointerButtons.None;

		// When deferred, events are buffered and drained from the render thread.
		private bool deferEvents;
		/// <summary>
		/// This list is filled only when deferEvents is true, and Drain empties it.
		/// </summary>
		private List<PointerEvent> bufPointer = new List<PointerEvent>();

		/// <summary>
		/// Key, key-up and text events wait here in arrival order until Drain.
		/// </summary>
		private List<KeyEvent> bufKey = new List<KeyEvent>();

		/// <param name="window">The viewport window whose input is forwarded.</param>
		/// <param name="controller">Controller receiving input.</param>
		/// <param name="scene">Scene passed to the controller.</param>
		/// <param name="getRenderContext">
		/// Supplies the render context passed to the controller.
		/// </param>
		/// <param name="deferEvents">
		/// When true, events are buffered until ProcessPending instead of being forwarded
		/// synchronously.
		/// </param>
		public OpenTkInputAdapter(GameWindow window, ViewportController controller, SceneModel scene, Func<RenderContext> getRenderContext, bool deferEvents = false)
		{
			this.window = window;
			this.controller = controller;
			this.session = scene;
			this.getRenderContext = getRenderContext;
			this.deferEvents = deferEvents;

			// Seeding the position here measures the first Move delta from where the cursor was at
			// construction, not from (0,0).
			lastPosition = MousePosition();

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

		public void Dispose()
		{
			// Only the event subscriptions are undone; events still in the buffers are neither
			// processed nor cleared.
			window.MouseMove -= OnMouseMove;
			window.MouseDown -= OnMouseDown;
			window.MouseUp -= OnMouseUp;
			window.MouseWheel -= OnMouseWheel;
			window.KeyDown -= OnKeyDown;
			window.KeyUp -= OnKeyUp;
			window.TextInput -= OnTextInput;
			window.MouseEnter -= OnMouseEnter;
			window.MouseLeave -= OnMouseLeave;
		}

		private void OnMouseMove(MouseMoveEventArgs _)
		{
			// Always advance the sticky position (it tracks the cursor every move even when
			// not forwarded); only the forwarded event is deferred, not lastPosition.
			var position = MousePosition();
			// The delta comes from the window's current mouse position, not from the event args,
			// and the position is stored before forwarding even when forwarding is deferred.
			var delta = position - lastPosition;
			lastPosition = position;
			// Pointer events here always use id 0 and a wheel value of 0f.
			var evt = new PointerEvent(PointerEventType.Move, 0, position, delta, 0f, buttons, CurrentModifiers());
			Forward(evt);
		}

		private void OnMouseEnter()
		{
			var position = MousePosition();
			// Entering resets the reference point with a zero delta, so the first Move inside the
			// window is not measured from an earlier exit point.
			lastPosition = position;
			var evt = new PointerEvent(PointerEventType.Enter, 0, position, Vector2.Zero, 0f, buttons, CurrentModifiers());
			Forward(evt);
		}

		private void OnMouseLeave()
		{
			// Leave also refreshes the position so the next delta starts from where the cursor
			// left the window.
			var position = MousePosition();
			lastPosition = position;
			var evt = new PointerEvent(PointerEventType.Leave, 0, position, Vector2.Zero, 0f, buttons, CurrentModifiers());
			Forward(evt);
		}

		private void OnMouseDown(MouseButtonEventArgs e)
		{
			// The mask is updated before the event is built, so a Down event already includes the
			// pressed button. A button that TranslateButton maps to None leaves the mask
			// unchanged.
			buttons |= TranslateButton(e.Button);
			var position = MousePosition();
			var delta = position - lastPosition;
			lastPosition = position;
			var evt = new PointerEvent(PointerEventType.Down, 0, position, delta, 0f, buttons, CurrentModifiers());
			Forward(evt);
		}

		private void OnMouseUp(MouseButtonEventArgs e)
		{
			// Clearing first means the Up event reports the mask without the released button;
			// clearing None changes nothing.
			buttons &= ~TranslateButton(e.Button);
			var position = MousePosition();
			var delta = position - lastPosition;
			lastPosition = position;
			var evt = new PointerEvent(PointerEventType.Up, 0, position, delta, 0f, buttons, CurrentModifiers());
			Forward(evt);
		}

		private void OnMouseWheel(MouseWheelEventArgs e)
		{
			// Only the vertical offset is forwarded, with a zero delta, and lastPosition is not
			// updated, so the next Move's delta still counts from the last non-wheel event.
			var position = MousePosition();
			var evt = new PointerEvent(
				PointerEventType.Wheel,
				0,
				position,
				Vector2.Zero,
				e.OffsetY,
				buttons,
				CurrentModifiers()
			);
			Forward(evt);
		}

		private void OnKeyDown(KeyboardKeyEventArgs e)
		{
			// Auto-repeat Down events are dropped, so a held key yields one Down; KeyUp has no
			// matching filter.
			if (e.IsRepeat)
				return;
			var key = TranslateKey(e.Key);
			// Down and Up events carry '\0' as their character; only Char events carry text.
			var evt = new KeyEvent(KeyEventType.Down, key, CurrentModifiers(), '\0');
			ForwardKey(evt);
		}

		private void OnKeyUp(KeyboardKeyEventArgs e)
		{
			var key = TranslateKey(e.Key);
			var evt = new KeyEvent(KeyEventType.Up, key, CurrentModifiers(), '\0');
			ForwardKey(evt);
		}

		private void OnTextInput(TextInputEventArgs e)
		{
			// Empty or null text produces no event. Otherwise only the first character is
			// forwarded and any further characters are dropped.
			if (e.AsString == null || e.AsString.Length == 0)
				return;
			var ch = e.AsString[0];
			// Char events use Key.Unknown and take their modifiers from controller.Input.Modifiers
			// instead of the window keyboard state.
			var evt = new KeyEvent(KeyEventType.Char, Gaea.RenderEngine.Interaction.Key.Unknown, controller.Input.Modifiers, ch);
			ForwardKey(evt);
		}

		/// <summary>
		/// Route input either straight to the controller, or buffer it for the render
		/// thread when deferred.
		/// </summary>
		private void Forward(in PointerEvent evt)
		{
			// This flag is fixed at construction, so every event either goes to the buffer or is
			// processed at once.
			if (deferEvents)
			{
				bufPointer.Add(evt);
				return;
			}
			// The render context is fetched again for each event rather than cached.
			var rc = getRenderContext();
			controller.ProcessPointer(session, rc, evt);
		}

		private void ForwardKey(in KeyEvent evt)
		{
			if (deferEvents)
			{
				bufKey.Add(evt);
				return;
			}
			var rc = getRenderContext();
			controller.ProcessKey(session, rc, evt);
		}

		private void Drain(RenderContext rc)
		{
			// The count is read on every pass and the list is cleared only after the loop, so
			// events added during processing are also handled before the Clear.
			for (int i = 0; i < bufPointer.Count; i++)
			{
				var e = bufPointer[i];
				controller.ProcessPointer(session, rc, e);
			}
			bufPointer.Clear();

			for (int i = 0; i < bufKey.Count; i++)
			{
				var e = bufKey[i];
				controller.ProcessKey(session, rc, e);
			}
			bufKey.Clear();
		}

		// Applies the buffered input against the given render context. No-op when not
		// deferring.
		public void ProcessPending(RenderContext rc)
		{
			// When deferEvents is false the buffers stay empty, so this call does nothing.
			if (deferEvents)
				Drain(rc);
		}

		/// <summary>
		/// The keyboard state is read when the event is built, so modifiers reflect keys held at
		/// that moment. Left and right variants set the same flag, and the three checks can
		/// combine, for example Shift|Ctrl.
		/// </summary>
		private Modifiers CurrentModifiers()
		{
			var kb = window.KeyboardState;
			Modifiers m = Modifiers.None;
			if (kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftShift) || kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightShift))
				m |= Modifiers.Shift;
			if (kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftControl) || kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightControl))
				m |= Modifiers.Ctrl;
			if (kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftAlt) || kb.IsKeyDown(OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightAlt))
				m |= Modifiers.Alt;
			return m;
		}

		private Vector2 MousePosition()
		{
			// The window coordinates are copied without any scaling or origin change.
			var m = window.MousePosition;
			return new Vector2(m.X, m.Y);
		}

		/// <summary>
		/// Only left, right and middle map to flags; every other button maps to None.
		/// </summary>
		private static PointerButtons TranslateButton(OpenTK.Windowing.GraphicsLibraryFramework.MouseButton button)
		{
			switch (button)
			{
			case OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Left:
				return PointerButtons.Left;
			case OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Right:
				return PointerButtons.Right;
			case OpenTK.Windowing.GraphicsLibraryFramework.MouseButton.Middle:
				return PointerButtons.Middle;
			default:
				return PointerButtons.None;
			}
		}

		// Lookup for keys outside the letter, digit and function-key ranges, which
		// TranslateKey maps arithmetically.
		private static readonly Dictionary<OpenTK.Windowing.GraphicsLibraryFramework.Keys, Gaea.RenderEngine.Interaction.Key> keyMap =
			new Dictionary<OpenTK.Windowing.GraphicsLibraryFramework.Keys, Gaea.RenderEngine.Interaction.Key>
			{
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Space,       Gaea.RenderEngine.Interaction.Key.Space },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Enter,       Gaea.RenderEngine.Interaction.Key.Enter },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Escape,      Gaea.RenderEngine.Interaction.Key.Escape },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Tab,         Gaea.RenderEngine.Interaction.Key.Tab },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Backspace,   Gaea.RenderEngine.Interaction.Key.Backspace },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Left,        Gaea.RenderEngine.Interaction.Key.Left },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Right,       Gaea.RenderEngine.Interaction.Key.Right },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Up,          Gaea.RenderEngine.Interaction.Key.Up },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Down,        Gaea.RenderEngine.Interaction.Key.Down },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftShift,   Gaea.RenderEngine.Interaction.Key.Shift },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightShift,  Gaea.RenderEngine.Interaction.Key.Shift },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftControl, Gaea.RenderEngine.Interaction.Key.Ctrl },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightControl,Gaea.RenderEngine.Interaction.Key.Ctrl },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.LeftAlt,     Gaea.RenderEngine.Interaction.Key.Alt },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.RightAlt,    Gaea.RenderEngine.Interaction.Key.Alt },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.PageUp,      Gaea.RenderEngine.Interaction.Key.PageUp },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.PageDown,    Gaea.RenderEngine.Interaction.Key.PageDown },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Home,        Gaea.RenderEngine.Interaction.Key.Home },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.End,         Gaea.RenderEngine.Interaction.Key.End },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Insert,      Gaea.RenderEngine.Interaction.Key.Insert },
				{ OpenTK.Windowing.GraphicsLibraryFramework.Keys.Delete,      Gaea.RenderEngine.Interaction.Key.Delete },
			};

		/// <summary>
		/// The range checks assume that A–Z, D0–D9 and F1–F12 are contiguous and in the same order
		/// in both enums. Example: Keys.C is Keys.A+2, so it maps to Key.A+2. The ranges are tested
		/// before the dictionary, and any key found in neither returns Unknown.
		/// </summary>
		private static Gaea.RenderEngine.Interaction.Key TranslateKey(OpenTK.Windowing.GraphicsLibraryFramework.Keys key)
		{
			if (key >= OpenTK.Windowing.GraphicsLibraryFramework.Keys.A && key <= OpenTK.Windowing.GraphicsLibraryFramework.Keys.Z)
				return Gaea.RenderEngine.Interaction.Key.A + (key - OpenTK.Windowing.GraphicsLibraryFramework.Keys.A);
			if (key >= OpenTK.Windowing.GraphicsLibraryFramework.Keys.D0 && key <= OpenTK.Windowing.GraphicsLibraryFramework.Keys.D9)
				return Gaea.RenderEngine.Interaction.Key.D0 + (key - OpenTK.Windowing.GraphicsLibraryFramework.Keys.D0);
			if (key >= OpenTK.Windowing.GraphicsLibraryFramework.Keys.F1 && key <= OpenTK.Windowing.GraphicsLibraryFramework.Keys.F12)
				return Gaea.RenderEngine.Interaction.Key.F1 + (key - OpenTK.Windowing.GraphicsLibraryFramework.Keys.F1);
			if (keyMap.TryGetValue(key, out var mapped))
				return mapped;
			return Gaea.RenderEngine.Interaction.Key.Unknown;
		}
	}
}
