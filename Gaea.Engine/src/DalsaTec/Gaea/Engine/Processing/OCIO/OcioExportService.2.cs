using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Processing.OCIO;

/// <summary>
/// Performs OpenColorIO (OCIO) color-space and display/view conversions for file export
/// and preview generation.
/// </summary>
public sealed class OcioExportService
{
    private readonly OcioCli _cli;
    private readonly OcioSettings _settings;

    /// <summary>
    /// Initializes the OCIO export service with the given settings.
    /// </summary>
    public OcioExportService(OcioSettings settings)
    {
        _cli = new OcioCli(settings);
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Converts a linear scene-referred EXR to a target color space.
    /// </summary>
    public Task<OcioProcessResult> ExportColorSpaceAsync(
        string linearSourceExr,
        string sourceColorSpace,
        string destinationPath,
        string destinationColorSpace,
        OcioOutputBitDepth outputBitDepth = OcioOutputBitDepth.Half,
        CancellationToken cancellationToken = default)
    {
        return _cli.ConvertColorSpaceAsync(new OcioColorSpaceRequest(
            linearSourceExr,
            sourceColorSpace,
            destinationPath,
            destinationColorSpace,
            outputBitDepth), cancellationToken);
    }

    /// <summary>
    /// Applies an OCIO display/view transform to create a viewer-ready EXR.
    /// </summary>
    public Task<OcioProcessResult> CreateDisplayExrAsync(
        string linearSourceExr,
        string sourceColorSpace,
        string displayExrPath,
        string display,
        string view,
        OcioOutputBitDepth outputBitDepth = OcioOutputBitDepth.Half,
        CancellationToken cancellationToken = default)
    {
        return _cli.ConvertDisplayViewAsync(new OcioDisplayViewRequest(
            linearSourceExr,
            sourceColorSpace,
            displayExrPath,
            display,
            view,
            outputBitDepth), cancellationToken);
    }

    /// <summary>
    /// Creates a display-ready EXR, passes it to the existing preview factory, then cleans up
    /// the temporary EXR unless configured otherwise.
    /// </summary>
    public async Task<T> CreatePreviewAsync<T>(
        string linearSourceExr,
        string sourceColorSpace,
        string display,
        string view,
        Func<string, CancellationToken, Task<T>> previewFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(previewFactory);

        // A null setting falls back to the system temp path.
        string temporaryDirectory = _settings.TemporaryDirectory ?? Path.GetTempPath();
        // Does nothing if the directory already exists. It is needed when a configured directory
        // has not been created yet.
        Directory.CreateDirectory(temporaryDirectory);
        // A fresh GUID in "N" form (32 hex digits, no dashes) gives each call its own file, so
        // concurrent previews sharing a directory never overwrite or delete each other's EXR.
        string displayExrPath = Path.Combine(temporaryDirectory, $"gaea-ocio-display-{Guid.NewGuid():N}.exr");

        try
        {
            // Previews always use half-float output, whatever bit depth exports use.
            await CreateDisplayExrAsync(linearSourceExr, sourceColorSpace, displayExrPath, display, view, OcioOutputBitDepth.Half, cancellationToken)
                .ConfigureAwait(false);
            // The EXR exists only until the factory's task completes, so the factory must finish
            // reading it before returning. Holding the path for later use breaks when it is
            // deleted.
            return await previewFactory(displayExrPath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when the conversion or the factory throws or is cancelled, so a partly
            // written EXR is removed as well, unless settings ask to keep intermediates.
            if (!_settings.KeepPreviewIntermediate)
            {
                TryDelete(displayExrPath);
            }
        }
    }

    /// <summary>
    /// Best-effort delete that never throws, so it cannot replace an exception already leaving the
    /// finally block.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup failures should not hide the actual OCIO or preview result.
        }
    }
}
