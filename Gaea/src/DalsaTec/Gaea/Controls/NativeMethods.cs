/*
 * Moves and reads the Windows cursor in screen pixels through user32, and wraps the cursor to the
 * opposite edge of the monitor it is on once it comes within 8 px of an edge. Callers pass the
 * current screen position by ref. When a wrap happens, that position is replaced with the cursor
 * position read back from the OS, and the method returns true.
 */
using System.Windows;
using System.Windows.Forms;

namespace DalsaTec.Gaea.Controls;

internal static class NativeMethods
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    public static void SetCursorScreen(Point p)
    {
        // The casts truncate toward zero, so 100.9 becomes 100.
        SetCursorPos((int)p.X, (int)p.Y);
    }

    public static Point GetCursorScreen()
    {
        GetCursorPos(out var p);
        return new Point(p.X, p.Y);
    }
    
    public static bool TryWrapCursorHorizontally(ref Point currentScreen)
    {
        // Screen.FromPoint picks the monitor under the point, so on multi-monitor setups the wrap
        // uses that monitor's bounds rather than the primary's.
        var screen = Screen.FromPoint(new System.Drawing.Point((int)currentScreen.X, (int)currentScreen.Y));
        var bounds = screen.Bounds;

        int minX = bounds.Left;
        // Bounds.Right is exclusive, so subtracting 1 gives the last pixel column.
        int maxX = bounds.Right - 1;

        // Keeps the landing row at least 8 px from the top and bottom edges.
        int y = Math.Clamp((int)currentScreen.Y, bounds.Top + 8, bounds.Bottom - 1 - 8);

        // The landing spot is one pixel further in than the trigger line (pad + 1), so the cursor
        // lands just past the opposite trigger zone.
        const int pad = 8;

        // On a 1920-wide screen at 0, x ≤ 8 jumps to 1910 and x ≥ 1911 jumps to 9.
        if (currentScreen.X <= minX + pad)
        {
            NativeMethods.SetCursorPos(maxX - pad - 1, y);
            // Reads the position back from the OS instead of assuming the requested one.
            currentScreen = NativeMethods.GetCursorScreen();
            return true;
        }

        if (currentScreen.X >= maxX - pad)
        {
            NativeMethods.SetCursorPos(minX + pad + 1, y);
            currentScreen = NativeMethods.GetCursorScreen();
            return true;
        }

        return false;
    }

    public static bool TryWrapCursorVertically(ref Point currentScreen)
    {
        var screen = Screen.FromPoint(new System.Drawing.Point((int)currentScreen.X, (int)currentScreen.Y));
        var bounds = screen.Bounds;

        int minY = bounds.Top;
        int maxY = bounds.Bottom - 1;

        int x = Math.Clamp((int)currentScreen.X, bounds.Left + 8, bounds.Right - 1 - 8);

        const int pad = 8;

        // On a 1080-tall screen at 0, y ≤ 8 jumps to 1070 and y ≥ 1071 jumps to 9.
        if (currentScreen.Y <= minY + pad)
        {
            NativeMethods.SetCursorPos(x, maxY - pad - 1);
            currentScreen = NativeMethods.GetCursorScreen();
            return true;
        }

        if (currentScreen.Y >= maxY - pad)
        {
            NativeMethods.SetCursorPos(x, minY + pad + 1);
            currentScreen = NativeMethods.GetCursorScreen();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Two ints, X then Y, laid out as the Win32 POINT that GetCursorPos fills.
    /// </summary>
    private struct POINT
    {
        public int X, Y;
    }
}
