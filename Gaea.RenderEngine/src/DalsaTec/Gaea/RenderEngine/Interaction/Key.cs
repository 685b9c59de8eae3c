/*
 * Engine key codes the input adapters map to. Letters, digits and F1-F12 are contiguous, since the
 * adapters map those ranges by offset.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction;

public enum Key
{
    Unknown,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    Num0 = D0,
    F1 = D9 + 1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    Space, Enter, Escape, Tab, Backspace,
    Left, Right, Up, Down,
    Shift, Ctrl, Alt,
    PageUp, PageDown, Home, End, Insert, Delete,
}
