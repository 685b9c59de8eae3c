/*
 * Holds the settings for one open or save dialog as a record with init-only properties, so callers
 * make variants with `with` instead of changing a shared instance. The two static presets supply
 * filter and default extension for camera and screenshot files.
 */
namespace DalsaTec.Gaea;

internal sealed record FileDialogOptions
{
    public string Title { get; init; }

    public string Filter { get; init; }

    public string InitialDirectory { get; init; }

    public string FileName { get; init; }

    public string DefaultExt { get; init; }

    /// <summary>
    /// AddExtension, OverwritePrompt and CheckFileExists default to true, so options that set only
    /// Filter still keep these checks.
    /// </summary>
    public bool AddExtension { get; init; } = true;

    public bool OverwritePrompt { get; init; } = true;

    public bool CheckFileExists { get; init; } = true;

    public bool Multiselect { get; init; }

    internal static FileDialogOptions Camera = new FileDialogOptions
    {
        Filter = "Gaea camera (*.cam)|*.cam",
        DefaultExt = ".cam"
    };

    internal static FileDialogOptions Screenshot = new FileDialogOptions
    {
        InitialDirectory = Paths.Screenshots,
        Filter = "PNG (.png)|*.png",
        DefaultExt = ".png"
    };
}
