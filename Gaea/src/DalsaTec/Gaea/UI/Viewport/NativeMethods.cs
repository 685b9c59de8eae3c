/*
 * Reads and moves the mouse cursor through user32 so a drag can continue past the top or bottom of
 * a monitor. TryWrapCursorVertically takes the current screen position by reference, jumps the
 * cursor to the opposite edge of the same monitor when it comes within 15 pixels of the top or
 * bottom, and writes back the position actually reached.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace DalsaTec.Gaea.UI.Viewport;

internal static class NativeMethods
{
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    public static Point GetCursorScreen()
    {
        GetCursorPos(out var lpPoint);
        return new Point(lpPoint.X, lpPoint.Y);
    }

    public static bool TryWrapCursorVertically(ref Point currentScreen)
    {
        var monitorRect = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)currentScreen.X, (int)currentScreen.Y)).Bounds;
        var top = monitorRect.Top;
        var bottom = monitorRect.Bottom;
        // Keeps X 15 pixels inside the side edges, e.g. Left 0 and Right 1920 give a range of 15
        // to 1904.
        var num = Math.Clamp((int)currentScreen.X, monitorRect.Left + 15, monitorRect.Right - 1 - 15);
        if (currentScreen.Y <= (double)(top + 15))
        {
            // On a monitor from 0 to 1080, Y at or below 15 lands at 1063 and Y at or above 1064
            // lands at 16; each landing spot sits one pixel inside the opposite trigger zone, so
            // the next call does not jump straight back.
            SetCursorPos(num, bottom - 1 - 15 - 1);
            // The position is read back rather than assumed, so the caller gets where the system
            // actually put the cursor.
            currentScreen = GetCursorScreen();
            return true;
        }

        if (currentScreen.Y >= (double)(bottom - 1 - 15))
        {
            SetCursorPos(num, top + 15 + 1);
            currentScreen = GetCursorScreen();
            return true;
        }

        return false;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }
}
