/*
 * Converts linear float EXR files to another OCIO colour space or to a display/view preview by
 * packing the arguments into request objects and passing them to an OcioCli built from the same
 * settings. The two conversion methods return the CLI task directly, so its result, exceptions and
 * cancellation reach the caller unchanged. The preview method chains these steps: pick a unique
 * temporary path, render the display/view EXR there, hand the path to a caller routine, then
 * delete the file in a finally block unless the settings ask to keep it.
 */
namespace DalsaTec.Gaea.Engine.Processing.OCIO;

/// <summary>
/// Public API surface for OCIO colour export and display preview generation.
/// </summary>
public sealed class OcioExportService
{
    private readonly OcioCli _cli;
    private readonly OcioSettings _settings;

    /// <summary>
    /// Initializes a new instance of the <see cref="OcioExportService"/> class.
    /// </summary>
    /// <param name="settings">The OCIO settings to use.</param>
    public OcioExportService(OcioSettings settings)
    {
        _cli = new OcioCli(settings);
        // Settings are kept for the preview workflow, which reads the temporary directory and the
        // keep-intermediate flag from them.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Converts a linear float EXR buffer to another registered OCIO colour space.
    /// The source must always be authored/read as linear float EXR; the selected OCIO colour
    /// space controls the actual colour interpretation.
    /// </summary>
    /// <param name="linearSourceExr">Linear source float EXR path.</param>
    /// <param name="sourceColorSpace">Source OCIO colour space, for example ACEScg AP1 or ACES2065-1 AP0.</param>
    /// <param name="destinationPath">Output EXR path.</param>
    /// <param name="destinationColorSpace">Destination OCIO colour space.</param>
    /// <param name="outputBitDepth">Destination EXR bit depth. Defaults to half/FP16.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The OCIO process result.</returns>
    public Task<OcioProcessResult> ExportColorSpaceAsync(
        string linearSourceExr,
        string sourceColorSpace,
        string destinationPath,
        string destinationColorSpace,
        OcioOutputBitDepth outputBitDepth = OcioOutputBitDepth.Half,
        CancellationToken cancellationToken = default)
    {
        // The bit depth defaults to half, so callers who need full float output must pass it
        // explicitly.
        return _cli.ConvertColorSpaceAsync(new OcioColorSpaceRequest(
            linearSourceExr,
            sourceColorSpace,
            destinationPath,
            destinationColorSpace,
            outputBitDepth), cancellationToken);
    }

    /// <summary>
    /// Converts a linear float EXR buffer to a selected display/view. The result is a display-referred
    /// EXR preview, not a scene-linear master. Save the linear master separately.
    /// </summary>
    /// <param name="linearSourceExr">Linear source float EXR path.</param>
    /// <param name="sourceColorSpace">Source OCIO colour space.</param>
    /// <param name="displayExrPath">Output EXR preview path.</param>
    /// <param name="display">OCIO display name.</param>
    /// <param name="view">OCIO view name.</param>
    /// <param name="outputBitDepth">Destination EXR bit depth. Defaults to half/FP16.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The OCIO process result.</returns>
    public Task<OcioProcessResult> CreateDisplayExrAsync(
        string linearSourceExr,
        string sourceColorSpace,
        string displayExrPath,
        string display,
        string view,
        OcioOutputBitDepth outputBitDepth = OcioOutputBitDepth.Half,
        CancellationToken cancellationToken = default)
    {
        // The output is display-referred, so it should not overwrite the linear master that was
        // passed in as the source.
        return _cli.ConvertDisplayViewAsync(new OcioDisplayViewRequest(
            linearSourceExr,
            sourceColorSpace,
            displayExrPath,
            display,
            view,
            outputBitDepth), cancellationToken);
    }

    /// <summary>
    /// Creates an OCIO preview intermediate and runs a caller-supplied preview factory against it.
    /// </summary>
    /// <typeparam name="T">The result type of the preview factory.</typeparam>
    /// <param name="linearSourceExr">Linear source float EXR path.</param>
    /// <param name="sourceColorSpace">Source OCIO colour space.</param>
    /// <param name="display">OCIO display name.</param>
    /// <param name="view">OCIO view name.</param>
    /// <param name="previewFactory">A factory function that takes the preview EXR path and returns a result.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The result of the preview factory.</returns>
    public async Task<T> CreatePreviewAsync<T>(
        string linearSourceExr,
        string sourceColorSpace,
        string display,
        string view,
        Func<string, CancellationToken, Task<T>> previewFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(previewFactory);

        string? previewPath = null;
        // When no temporary directory is configured, the system temp path is used.
        var temporaryDirectory = _settings.TemporaryDirectory ?? Path.GetTempPath();
        // CreateDirectory does nothing if the folder already exists, and it creates a configured
        // folder that is missing before the conversion writes into it.
        Directory.CreateDirectory(temporaryDirectory);
        // The "N" format gives 32 hex digits with no hyphens, for example ocio_preview_ followed
        // by 32 characters and .exr, so concurrent previews never share a file.
        previewPath = Path.Combine(temporaryDirectory, $"ocio_preview_{Guid.NewGuid():N}.exr");

        try
        {
            // If this conversion throws or is cancelled, the factory never runs, but the finally
            // block still attempts cleanup.
            await CreateDisplayExrAsync(
                linearSourceExr,
                sourceColorSpace,
                previewPath,
                display,
                view,
                OcioOutputBitDepth.Half,
                cancellationToken).ConfigureAwait(false);

            // The factory receives the same token, and the file is deleted only after the
            // factory's task completes, so it must finish reading the file before it returns.
            return await previewFactory(previewPath, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs on success, on exceptions and on cancellation, so the finally block is the
            // single cleanup point.
            if (!_settings.KeepPreviewIntermediate)
            {
                TryDeleteFile(previewPath);
            }
        }
    }

    /// <summary>
    /// File.Exists returns false for a null or missing path, so those cases skip the delete. Any IO
    /// or permission error is swallowed, so a failed cleanup never replaces the factory's result or
    /// its exception.
    /// </summary>
    private static void TryDeleteFile(string? path)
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
            // Preview temp cleanup is best-effort. The result is already returned.
        }
    }
}
