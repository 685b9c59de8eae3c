// SplashScreen: the progress window long editor jobs (turntable and animation captures) report to.
using DalsaTec.Gaea.Dialogs;

namespace DalsaTec.Gaea;

internal sealed class SplashScreen
{
    internal static SplashScreen Current { get; } = new();

    private ProgressDialog dialog;

    /// <summary>The window, opened on first use (on the UI thread).</summary>
    private ProgressDialog Dialog => dialog ??= O.Shell.Dispatcher.Invoke(() => new ProgressDialog("Gaea", string.Empty));

    /// <summary>Shows the fraction done (0 to 1).</summary>
    internal void SetProgress(float fraction) => Dialog.SetValue(fraction * 100.0);

    internal void SetMessage(string text) => Dialog.SetText(text);

    /// <summary>Closes the window; the next report opens a new one.</summary>
    internal void Hide()
    {
        dialog?.Dispose();
        dialog = null;
    }
}
