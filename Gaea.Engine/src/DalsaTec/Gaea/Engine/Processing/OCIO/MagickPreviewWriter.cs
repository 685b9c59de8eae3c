/*
 * Loads an EXR that has already been display-transformed, shrinks it if asked, and writes it as an
 * 8-bit PNG, JPEG or TIFF on a thread-pool task. The three public methods differ only in the
 * format and in whether a JPEG quality is passed, and all of them share WriteAsync. That method
 * checks cancellation before loading and again before encoding, but it cannot interrupt the load,
 * resize or write once they have started.
 */
using ImageMagick;

namespace DalsaTec.Gaea.Engine.Processing.OCIO;

/// <summary>
/// Writes ETC's display-transformed OpenEXR preview intermediate as PNG/JPEG/TIFF through Magick.NET.
/// </summary>
public static class MagickPreviewWriter
{
	public static Task WritePngAsync(string displayTransformedExr, string outputPath, uint? maxDimension = null, CancellationToken cancellationToken = default)
		=> WriteAsync(displayTransformedExr, outputPath, MagickFormat.Png, null, maxDimension, cancellationToken);

	public static Task WriteJpegAsync(string displayTransformedExr, string outputPath, uint quality = 92, uint? maxDimension = null, CancellationToken cancellationToken = default)
		=> WriteAsync(displayTransformedExr, outputPath, MagickFormat.Jpeg, quality, maxDimension, cancellationToken);

	public static Task WriteTiffAsync(string displayTransformedExr, string outputPath, uint? maxDimension = null, CancellationToken cancellationToken = default)
		=> WriteAsync(displayTransformedExr, outputPath, MagickFormat.Tiff, null, maxDimension, cancellationToken);

	private static Task WriteAsync(string displayTransformedExr, string outputPath, MagickFormat format, uint? quality, uint? maxDimension, CancellationToken cancellationToken)
	{
		return Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			using MagickImage image = new(displayTransformedExr);
			// Resizes only when the limit is positive and one side exceeds it. With Greater set,
			// the geometry only shrinks the image and keeps its aspect ratio, so a 4000x2000 image
			// with a limit of 1024 becomes 1024x512.
			if (maxDimension is > 0 && (image.Width > maxDimension.Value || image.Height > maxDimension.Value))
			{
				MagickGeometry geometry = new(maxDimension.Value, maxDimension.Value) { IgnoreAspectRatio = false, Greater = true };
				image.Resize(geometry);
			}

			cancellationToken.ThrowIfCancellationRequested();
			image.Depth = 8;
			if (quality.HasValue)
				image.Quality = quality.Value;
			image.Format = format;
			string? directory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
			if (!string.IsNullOrEmpty(directory))
				Directory.CreateDirectory(directory);
			image.Write(outputPath);
		}, cancellationToken);
	}
}
