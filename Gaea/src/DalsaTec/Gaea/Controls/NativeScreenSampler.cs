using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DalsaTec.Gaea.Controls;

/// <summary>
/// One monitor of the desktop, in physical screen pixels.
/// </summary>
internal sealed record DesktopMonitor(int Left, int Top, int Width, int Height)
{
    public bool Contains(int x, int y) => x >= Left && y >= Top && x < Left + Width && y < Top + Height;
}

/// <summary>
/// A frozen copy of the whole virtual desktop, sampled by screen coordinates.
/// </summary>
internal sealed class DesktopSnapshot
{
    private readonly int left, top, width, height;
    private readonly int[] pixels;
    private readonly BitmapSource image;

    public DesktopSnapshot(int left, int top, int width, int height, int[] pixels)
    {
        (this.left, this.top, this.width, this.height, this.pixels) = (left, top, width, height, pixels);
        image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        image.Freeze();
    }

    /// <summary>The part of the snapshot one monitor shows.</summary>
    public ImageSource CreateMonitorImage(DesktopMonitor monitor)
    {
        var crop = new CroppedBitmap(image, new Int32Rect(monitor.Left - left, monitor.Top - top, monitor.Width, monitor.Height));
        crop.Freeze();
        return crop;
    }

    public bool TrySampleScreen(int x, int y, out Color color)
    {
        color = default;
        int px = x - left, py = y - top;
        if (px < 0 || py < 0 || px >= width || py >= height) return false;
        int bgra = pixels[py * width + px];
        color = Color.FromRgb((byte)(bgra >> 16), (byte)(bgra >> 8), (byte)bgra);
        return true;
    }
}

/// <summary>
/// Screen capture, monitor list, cursor and window placement through the Windows API, all in
/// physical pixels.
/// </summary>
internal static class NativeScreenSampler
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_NOSIZE = 0x0001;

    public static DesktopSnapshot CaptureDesktop()
    {
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        using var bitmap = new System.Drawing.Bitmap(screen.Width, screen.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            graphics.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, screen.Width, screen.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var pixels = new int[screen.Width * screen.Height];
        for (int row = 0; row < screen.Height; row++)
            Marshal.Copy(data.Scan0 + row * data.Stride, pixels, row * screen.Width, screen.Width);
        bitmap.UnlockBits(data);
        return new DesktopSnapshot(screen.Left, screen.Top, screen.Width, screen.Height, pixels);
    }

    public static IReadOnlyList<DesktopMonitor> GetMonitors() =>
        System.Windows.Forms.Screen.AllScreens.Select(s => new DesktopMonitor(s.Bounds.Left, s.Bounds.Top, s.Bounds.Width, s.Bounds.Height)).ToList();

    public static bool TryGetCursorPosition(out int x, out int y)
    {
        bool ok = GetCursorPos(out var p);
        (x, y) = (p.X, p.Y);
        return ok;
    }

    public static void MoveCursor(int dx, int dy)
    {
        if (GetCursorPos(out var p)) SetCursorPos(p.X + dx, p.Y + dy);
    }

    /// <summary>Covers the monitor with the window.</summary>
    public static void PlaceOverlay(Window window, DesktopMonitor monitor)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero)
            SetWindowPos(hwnd, IntPtr.Zero, monitor.Left, monitor.Top, monitor.Width, monitor.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Puts the window beside the point (offset in device-independent units), flipped to the other
    /// side where it would leave the point's monitor.
    /// </summary>
    public static void PositionWindowNearPoint(Window window, int x, int y, double offset, IReadOnlyList<DesktopMonitor> monitors)
    {
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        double scale = VisualTreeHelper.GetDpi(window).DpiScaleX;
        int gap = (int)(offset * scale), w = (int)(window.ActualWidth * scale), h = (int)(window.ActualHeight * scale);
        var monitor = monitors.FirstOrDefault(m => m.Contains(x, y));
        int left = x + gap, top = y + gap;
        if (monitor != null)
        {
            if (left + w > monitor.Left + monitor.Width) left = x - gap - w;
            if (top + h > monitor.Top + monitor.Height) top = y - gap - h;
        }
        SetWindowPos(hwnd, IntPtr.Zero, left, top, 0, 0, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOSIZE);
    }
}
