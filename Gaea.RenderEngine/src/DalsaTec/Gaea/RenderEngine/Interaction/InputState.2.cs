using System.Numerics;

using System.Collections.Generic;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public readonly struct PointerEvent
	{
		public readonly PointerEventType Type;
		public readonly int PointerId;

		public readonly Vector2 ScreenPosPx;
		public readonly Vector2 DeltaPx;
		public readonly float WheelDelta;

		public readonly PointerButtons Buttons;
		public readonly Modifiers Modifiers;

		public PointerEvent(PointerEventType type, int pointerId, Vector2 screenPosPx, Vector2 deltaPx, float wheelDelta, PointerButtons buttons, Modifiers modifiers)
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

	public readonly struct KeyEvent
	{
		public readonly KeyEventType Type;
		public readonly Key Key;
		public readonly Modifiers Modifiers;

		/// <summary>
		/// Optional (Text events only). UTF-16 code unit.
		/// </summary>
		public readonly char Char;

		public KeyEvent(KeyEventType type, Key key, Modifiers modifiers, char charValue = '\0')
		{
			Type = type;
			Key = key;
			Modifiers = modifiers;
			Char = charValue;
		}
	}

	/// <summary>
	/// Mutable per-frame input snapshot.
	/// The host applies events to it; <see cref="Reset"/> clears keys, buttons, modifiers and deltas.
	/// </summary>
	public sealed class InputState
	{
		private readonly HashSet<Key> _keysDown = new HashSet<Key>();

		private PointerButtons _buttons = PointerButtons.None;
		private Modifiers _modifiers = Modifiers.None;

		private Vector2 _pointerPosPx = Vector2.Zero;
		private Vector2 _pointerDeltaPx = Vector2.Zero;

		private float _wheelDelta = 0.0f;

		/// <summary>
		/// Gets the current pointer button mask.
		/// </summary>
		public PointerButtons Buttons => _buttons;
		/// <summary>
		/// Gets the current modifier mask.
		/// </summary>
		public Modifiers Modifiers => _modifiers;
		/// <summary>
		/// Gets the current pointer position in pixels.
		/// </summary>
		public Vector2 PointerPosPx => _pointerPosPx;
		/// <summary>
		/// Gets the accumulated pointer delta in pixels for this frame.
		/// </summary>
		public Vector2 PointerDeltaPx => _pointerDeltaPx;

		/// <summary>
		/// Gets the accumulated wheel delta for this frame.
		/// </summary>
		public float WheelDelta => _wheelDelta;

		/// <summary>
		/// Consumes and clears the wheel delta for this frame.
		/// </summary>
		/// <returns>Wheel delta.</returns>
		public float ConsumeWheelDelta()
		{
			float d = _wheelDelta;
			_wheelDelta = 0.0f;
			return d;
		}

		/// <summary>
		/// Consumes and clears the pointer delta for this frame.
		/// </summary>
		/// <returns>Pointer delta in pixels.</returns>
		public Vector2 ConsumePointerDeltaPx()
		{
			Vector2 d = _pointerDeltaPx;
			_pointerDeltaPx = Vector2.Zero;
			return d;
		}

		/// <summary>
		/// Returns true if a key is currently pressed.
		/// </summary>
		/// <param name="key">Key to query.</param>
		/// <returns>True if down.</returns>
		public bool IsKeyDown(Key key)
		{
			return _keysDown.Contains(key);
		}

		/// <summary>
		/// Returns true if a pointer button is currently pressed.
		/// </summary>
		/// <param name="button">Button to query.</param>
		/// <returns>True if down.</returns>
		public bool IsButtonDown(PointerButtons button)
		{
			return (_buttons & button) != 0;
		}

		/// <summary>
		/// Applies a pointer event to the snapshot.
		/// </summary>
		/// <param name="e">Pointer event.</param>
		public void Apply(in PointerEvent e)
		{
			// Each pointer event adds to the delta while the buttons stay the same, so several
			// events in one frame accumulate their deltas; a press or release starts it afresh.
			_pointerDeltaPx = (e.Buttons == _buttons) ? _pointerDeltaPx + e.DeltaPx : e.DeltaPx;
			_pointerPosPx = e.ScreenPosPx;
			_buttons = e.Buttons;
			_modifiers = e.Modifiers;
			// Only wheel events add to the wheel delta.
			_wheelDelta += (e.Type == PointerEventType.Wheel) ? e.WheelDelta : 0.0f;
		}

		/// <summary>
		/// Applies a keyboard event to the snapshot.
		/// </summary>
		/// <param name="e">Keyboard event.</param>
		public void Apply(in KeyEvent e)
		{
			// Every key event, down or up, updates the shared modifier mask.
			_modifiers = e.Modifiers;

			if (e.Type == KeyEventType.Down)
				_keysDown.Add(e.Key);
			else if (e.Type == KeyEventType.Up)
				_keysDown.Remove(e.Key);
		}

		/// <summary>
		/// Clears pressed keys, buttons, modifiers and the pointer and wheel deltas.
		/// The pointer position is preserved.
		/// </summary>
		public void Reset()
		{
			// Clearing all held keys keeps keys from staying stuck when their Up events are never
			// delivered.
			_keysDown.Clear();
			_buttons = PointerButtons.None;
			_modifiers = Modifiers.None;
			_pointerDeltaPx = Vector2.Zero;
			_wheelDelta = 0.0f;
		}
	}
}
