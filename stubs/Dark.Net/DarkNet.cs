// Stand-in for Dark.Net (not served): sets a window's title bar to the dark or light theme through the desktop window manager.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Dark.Net
{
    public enum Theme { Auto, Light, Dark }

    public class ThemeOptions { }

    public class DarkNet
    {
        public static DarkNet Instance { get; } = new DarkNet();

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        /// <summary>Applies the theme once the window has a handle (at once if it has one).</summary>
        public void SetWindowThemeWpf(Window window, Theme theme, ThemeOptions options = null)
        {
            void Apply()
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;
                int dark = theme == Theme.Dark ? 1 : 0;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            }
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero) Apply();
            else window.SourceInitialized += (_, _) => Apply();
        }
    }
}
