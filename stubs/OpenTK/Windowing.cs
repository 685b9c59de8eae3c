// Stand-in for OpenTK.Windowing (GLFW window and input): a window that raises no events on its own.
using System.Numerics;

namespace OpenTK.Windowing.GraphicsLibraryFramework
{
    public enum MouseButton { Left, Right, Middle }

    public enum Keys
    {
        Unknown = -1, Space = 32, D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Escape = 256, Enter, Tab, Backspace, Insert, Delete, Right, Left, Down, Up, PageUp, PageDown, Home, End,
        F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 340, LeftControl, LeftAlt, RightShift = 344, RightControl, RightAlt,
    }

    /// <summary>No keyboard is polled here, so no key reads as held.</summary>
    public sealed class KeyboardState
    {
        public bool IsKeyDown(Keys key) => false;
    }
}

namespace OpenTK.Windowing.Common
{
    using OpenTK.Windowing.GraphicsLibraryFramework;

    public readonly struct MouseMoveEventArgs;

    public readonly struct MouseButtonEventArgs(MouseButton button)
    {
        public MouseButton Button { get; } = button;
    }

    public readonly struct MouseWheelEventArgs(float offsetY)
    {
        public float OffsetY { get; } = offsetY;
    }

    public readonly struct KeyboardKeyEventArgs(Keys key, bool isRepeat)
    {
        public Keys Key { get; } = key;
        public bool IsRepeat { get; } = isRepeat;
    }

    public readonly struct TextInputEventArgs(int unicode)
    {
        public int Unicode { get; } = unicode;
        public string AsString => char.ConvertFromUtf32(Unicode);
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Windowing.Common;
    using OpenTK.Windowing.GraphicsLibraryFramework;

    /// <summary>A desktop window; without GLFW nothing opens it, so its events fire only when raised by code.</summary>
    public class GameWindow
    {
        public Vector2 Cursor { get; set; }
        public Vector2 MousePosition { get; set; }
        public KeyboardState KeyboardState { get; } = new();

        public event Action<MouseMoveEventArgs>? MouseMove;
        public event Action<MouseButtonEventArgs>? MouseDown;
        public event Action<MouseButtonEventArgs>? MouseUp;
        public event Action<MouseWheelEventArgs>? MouseWheel;
        public event Action<KeyboardKeyEventArgs>? KeyDown;
        public event Action<KeyboardKeyEventArgs>? KeyUp;
        public event Action<TextInputEventArgs>? TextInput;
        public event Action? MouseEnter;
        public event Action? MouseLeave;
    }
}
