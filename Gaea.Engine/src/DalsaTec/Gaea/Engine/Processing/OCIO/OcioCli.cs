/*
 * Runs an external converter executable with an OCIO config to convert input files, either between
 * two color spaces or to a display and view, and to fetch its help text. Each conversion validates
 * its request, builds the shared leading flags in BaseArguments, and appends positional arguments
 * in a fixed order. It then hands the list to RunAsync, which captures both output streams and
 * kills the process tree on cancellation. RunAsync turns launch errors and nonzero exit codes into
 * OcioException, while caller cancellation surfaces unwrapped as OperationCanceledException.
 */
using System.Diagnostics;

namespace DalsaTec.Gaea.Engine.Processing.OCIO;

/// <summary>
/// Options for launching ETC externally from the engine. ETC is not an engine dependency.
/// </summary>
public sealed class OcioSettings
{
	public required string ConverterPath { get; init; }
	public required string Config { get; init; }
	public string? TemporaryDirectory { get; init; }
	public bool KeepPreviewIntermediate { get; init; }
	public bool Verbose { get; init; }
}

public sealed record OcioColorSpaceRequest(
	string InputPath,
	string InputColorSpace,
	string OutputPath,
	string OutputColorSpace,
	OcioOutputBitDepth OutputBitDepth = OcioOutputBitDepth.Default);

public sealed record OcioDisplayViewRequest(
	string InputPath,
	string InputColorSpace,
	string OutputPath,
	string Display,
	string View,
	OcioOutputBitDepth OutputBitDepth = OcioOutputBitDepth.Default);

public sealed record OcioProcessResult(int ExitCode, string StandardOutput, string StandardError);

public sealed class OcioException : Exception
{
	public int? ExitCode { get; }
	public string? StandardOutput { get; }
	public string? StandardError { get; }

	public OcioException(string message) : base(message)
	{
	}

	public OcioException(string message, int exitCode, string standardOutput, string standardError) : base(message)
	{
		ExitCode = exitCode;
		StandardOutput = standardOutput;
		StandardError = standardError;
	}

	public OcioException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

/// <summary>
/// External ETC wrapper. ETC remains an optional external tool.
/// </summary>
public sealed class OcioCli
{
	private readonly OcioSettings settings;

	/// <summary>
	/// Only checks that the converter and config paths are non-blank. Whether the executable exists
	/// is checked on every run instead, so a missing file is reported as an OcioException at call
	/// time.
	/// </summary>
	public OcioCli(OcioSettings settings)
	{
		this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
		if (string.IsNullOrWhiteSpace(this.settings.ConverterPath))
			throw new ArgumentException("ETC executable path cannot be empty.", nameof(settings));
		if (string.IsNullOrWhiteSpace(this.settings.Config))
			throw new ArgumentException("OCIO config path cannot be empty.", nameof(settings));
	}

	public Task<OcioProcessResult> ConvertColorSpaceAsync(OcioColorSpaceRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ValidateInputFile(request.InputPath);
		ValidateText(request.InputColorSpace, nameof(request.InputColorSpace));
		ValidateText(request.OutputColorSpace, nameof(request.OutputColorSpace));
		// All checks run before the output directory is created, so an invalid request leaves no
		// directory behind.
		EnsureOutputDirectory(request.OutputPath);

		// Positional arguments follow the shared flags in this order: input path, input color
		// space, output path, output color space.
		List<string> arguments = BaseArguments(request.OutputBitDepth);
		arguments.Add(request.InputPath);
		arguments.Add(request.InputColorSpace);
		arguments.Add(request.OutputPath);
		arguments.Add(request.OutputColorSpace);
		return RunAsync(arguments, cancellationToken);
	}

	public Task<OcioProcessResult> ConvertDisplayViewAsync(OcioDisplayViewRequest request, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(request);
		ValidateInputFile(request.InputPath);
		ValidateText(request.InputColorSpace, nameof(request.InputColorSpace));
		ValidateText(request.Display, nameof(request.Display));
		ValidateText(request.View, nameof(request.View));
		EnsureOutputDirectory(request.OutputPath);

		List<string> arguments = BaseArguments(request.OutputBitDepth);
		// --display comes before the positionals, and the display and view names take the place of
		// the output color space after the output path.
		arguments.Add("--display");
		arguments.Add(request.InputPath);
		arguments.Add(request.InputColorSpace);
		arguments.Add(request.OutputPath);
		arguments.Add(request.Display);
		arguments.Add(request.View);
		return RunAsync(arguments, cancellationToken);
	}

	public async Task<string> GetHelpAsync(CancellationToken cancellationToken = default)
	{
		// Failure throwing is turned off here so this method can raise its own help-specific
		// message.
		OcioProcessResult result = await RunAsync(new[] { "--help" }, cancellationToken, false);
		if (result.ExitCode != 0)
			throw CreateFailure("ETC help request failed.", result);
		// Falls back to standard error when standard output is blank or whitespace.
		return string.IsNullOrWhiteSpace(result.StandardOutput) ? result.StandardError : result.StandardOutput;
	}

	/// <summary>
	/// Builds the flags shared by both conversions: an optional --v, then --c with the config path,
	/// then --d with a depth flag unless the depth is Default. For example, Verbose with UInt16
	/// gives --v, --c, config, --d, --uint16-out.
	/// </summary>
	private List<string> BaseArguments(OcioOutputBitDepth outputBitDepth)
	{
		ValidateConverter();
		List<string> arguments = new();
		if (settings.Verbose)
			arguments.Add("--v");
		arguments.Add("--c");
		arguments.Add(settings.Config);
		// An unlisted enum value throws ArgumentOutOfRangeException rather than being run without
		// a depth flag.
		string? depthFlag = outputBitDepth switch
		{
			OcioOutputBitDepth.Default => null,
			OcioOutputBitDepth.UInt8 => "--uint8-out",
			OcioOutputBitDepth.UInt16 => "--uint16-out",
			OcioOutputBitDepth.Half => "--half-out",
			OcioOutputBitDepth.Float => "--float-out",
			_ => throw new ArgumentOutOfRangeException(nameof(outputBitDepth), outputBitDepth, null)
		};
		if (depthFlag != null)
		{
			arguments.Add("--d");
			arguments.Add(depthFlag);
		}

		return arguments;
	}

	/// <summary>
	/// With throwOnFailure false, a nonzero exit code is returned in the result rather than thrown,
	/// but launch errors still throw.
	/// </summary>
	private async Task<OcioProcessResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken, bool throwOnFailure = true)
	{
		ValidateConverter();
		ProcessStartInfo info = new()
		{
			FileName = settings.ConverterPath,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true
		};
		// ArgumentList gives .NET exact argument quoting; no shell parsing is involved.
		foreach (string argument in arguments)
			info.ArgumentList.Add(argument);

		using Process process = new() { StartInfo = info };
		OcioProcessResult result;
		// Any error other than cancellation, or an OcioException already raised in this block, is
		// wrapped in an OcioException naming the executable, with the original error kept as the
		// inner exception.
		try
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!process.Start())
				throw new OcioException("ETC did not start.");
			// Both streams are drained concurrently before waiting for exit, so a child that fills
			// one pipe buffer cannot stall the wait.
			Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
			Task<string> stderrTask = process.StandardError.ReadToEndAsync();
			using CancellationTokenRegistration cancellation = cancellationToken.Register(static state => KillProcess((Process)state!), process);
			// If the token fires, the registration kills the process tree and this wait throws
			// OperationCanceledException, which the catch filter lets through.
			await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
			result = new OcioProcessResult(process.ExitCode, await stdoutTask.ConfigureAwait(false), await stderrTask.ConfigureAwait(false));
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not OcioException)
		{
			throw new OcioException("Failed to run ETC '" + settings.ConverterPath + "'.", ex);
		}

		if (throwOnFailure && result.ExitCode != 0)
			throw CreateFailure("ETC returned exit code " + result.ExitCode + '.', result);
		return result;
	}

	private void ValidateConverter()
	{
		if (!File.Exists(settings.ConverterPath))
			throw new OcioException("ETC executable does not exist: " + settings.ConverterPath + ".");
	}

	private static void ValidateInputFile(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			throw new ArgumentException("ETC input path cannot be empty.", nameof(path));
		if (!File.Exists(path))
			throw new FileNotFoundException("ETC input EXR does not exist.", path);
	}

	private static void EnsureOutputDirectory(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			throw new ArgumentException("ETC output path cannot be empty.", nameof(path));
		// Relative paths resolve against the current directory. A root path has no parent, so
		// nothing is created for it.
		string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);
	}

	private static void ValidateText(string value, string parameterName)
	{
		if (string.IsNullOrWhiteSpace(value))
			throw new ArgumentException("ETC text argument cannot be empty.", parameterName);
	}

	private static OcioException CreateFailure(string message, OcioProcessResult result)
	{
		// The trimmed standard error is preferred as the summary, and standard output is used only
		// when standard error is blank. Nothing is appended if both are empty.
		string summary = !string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardError.Trim() : result.StandardOutput.Trim();
		if (!string.IsNullOrEmpty(summary))
			message += Environment.NewLine + summary;
		return new OcioException(message, result.ExitCode, result.StandardOutput, result.StandardError);
	}

	private static void KillProcess(Process process)
	{
		try
		{
			// Kill(true) ends the converter's child processes as well as the converter itself.
			if (!process.HasExited)
				process.Kill(true);
		}
		catch
		{
			// The original cancellation is the actionable exception. Do not hide it behind a cleanup race.
		}
	}
}
