using DalsaTec.Gaea;
using Serilog;
using Serilog.Events;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Contains logging code for various purposes.
/// </summary>
public static class Logging
{
	/// <summary>
	/// StringWriter instance for Gaea messages
	/// </summary>
	internal static readonly StringWriter MessageWriter = new StringWriter();

	/// <summary>
	/// StringWriter instance for licensing messages
	/// </summary>
	internal static readonly StringWriter LicensingWriter = new StringWriter();

	/// <summary>
	/// The text collected so far for Gaea messages.
	/// </summary>
	public static string Messages => MessageWriter.ToString();

	/// <summary>
	/// The text collected so far for licensing messages.
	/// </summary>
	public static string Licensing => LicensingWriter.ToString();

	/// <summary>
	/// A unique guid to identify this session.
	/// </summary>
	public static Guid SessionId { get; private set; } = Guid.NewGuid();

	/// <summary>
	/// The effective output template for file and <see cref="StringWriter"/> sinks.
	/// </summary>
	private const string LogOutputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

	/// <summary>
	/// Built-in logger used for licensing events and to avoid exceptions
	/// </summary>
	public static ILogger LicenseLog { get; private set; } = Log.Logger;

	/// <summary>
	/// Initialize Serilog logging
	/// </summary>
	/// <param name="verbose">Whether to enable verbose output or not</param>
	/// <param name="role">Named pipeline for this process (Gaea by default, or Swarm).</param>
	public static void Initialize(bool verbose = false, LoggingRole role = LoggingRole.Gaea)
	{
		// The logs folder must exist before the file sink opens its path; this call does nothing
		// when the folder is already present.
		Directory.CreateDirectory(Paths.Logs);
		// Closing the previous logger first flushes its async file sink, so calling Initialize
		// again neither loses queued events nor leaves the old file open.
		Log.CloseAndFlush();
		// Each Initialize starts a new session, so the enrichment below and the log file name both
		// change on every call.
		SessionId = Guid.NewGuid();

		// Second resolution keeps file names unique per run and sortable by name; for example a
		// Swarm verbose run gives "yy-MM-dd-HH-mm-ss-Swarm-Verbose.log".
		var timestamp = DateTime.Now.ToString("yy-MM-dd-HH-mm-ss");
		var loggingPrefix = RolePrefix(role);
		var loggingSuffix = verbose ? "-Verbose" : string.Empty;
		var logFile = $"{timestamp}{loggingPrefix}{loggingSuffix}.log";
		var logFilePath = Path.Combine(Paths.Logs, logFile);
		// The logger itself lets everything through at Verbose; each sink applies this level,
		// while the licensing sink always takes Verbose.
		var minimumLevel = verbose ? LogEventLevel.Verbose : LogEventLevel.Information;

		Log.Logger = new LoggerConfiguration()
			.MinimumLevel.Verbose()
			.Enrich.WithProperty("SessionId", SessionId)
			.Enrich.WithProperty("LoggingRole", role)
			.WriteTo.Async(cfg => cfg.File(logFilePath, minimumLevel, outputTemplate: LogOutputTemplate,
				fileSizeLimitBytes: 1024 * 1024 * 20, rollOnFileSizeLimit: true, shared: true))
			.WriteTo.TextWriter(MessageWriter, minimumLevel, LogOutputTemplate)
			.WriteTo.Logger(cfg => cfg.Filter
				.ByIncludingOnly(EventLogFilter)
				.WriteTo.TextWriter(LicensingWriter, LogEventLevel.Verbose, LogOutputTemplate))
			.CreateLogger();

		// Events from LicenseLog carry SourceContext "Licensing", which is the only thing
		// EventLogFilter accepts for the licensing writer.
		LicenseLog = Log.ForContext("SourceContext", "Licensing");
		Log.Information("Logging Initialized. SessionID: {SessionId}, Role: {LoggingRole}", SessionId, role);
	}

	/// <summary>
	///     Logs basic information about the host process.
	/// </summary>
	public static void SelfCheck()
	{
		// Self-check failures are only logged, so a reflection or environment error never stops
		// startup.
		try
		{
			var version = System.Reflection.Assembly.GetExecutingAssembly().GetName();
			Log.Information("Gaea Version: {Version}", version.Version?.ToString(4));
			Log.Information("Runtime Version: {Version}", Environment.Version);
			Log.Information("Host OS Version: {OSVersion}", Environment.OSVersion);
			Log.Information("Machine Name: {MachineName}", Environment.MachineName);
			Log.Information("Executable Path: {ProcessPath}", Environment.ProcessPath);
			Log.Information("Working Directory: {WorkDir}", Environment.CurrentDirectory);
			Log.Information("Processor Count: {ProcessorCount}", Environment.ProcessorCount);
		}
		catch (Exception ex)
		{
			Log.Error(ex, "An error occurred while writing self-check.");
		}
	}

	/// <summary>
	/// Delegate for user notifications raised from engine operations.
	/// </summary>
	/// <param name="text">The text to send to the user.</param>
	/// <param name="endSession">Whether the GUI session should be terminated.</param>
	public delegate void NotifyUserHandler(string? text, bool endSession);

	/// <summary>
	/// Raises the <see cref="NotifyUser"/> event.
	/// </summary>
	/// <param name="text">The text to send to the user.</param>
	/// <param name="endSession">Whether the GUI session should be terminated.</param>
	public static void RaiseNotifyUser(string? text, bool endSession = false) => NotifyUser?.Invoke(text, endSession);

	/// <summary>
	/// Event raised when the engine wants to notify the user.
	/// </summary>
	public static event NotifyUserHandler? NotifyUser;

	/// <summary>
	/// Flush all logs and shutdown.
	/// </summary>
	public static void Shutdown()
	{
		// Flushes the async file sink; events logged after this call are not written to the file.
		Log.CloseAndFlush();
	}

	/// <summary>
	/// Maps <paramref name="role"/> to the legacy log filename suffix (empty for Gaea).
	/// </summary>
	private static string RolePrefix(LoggingRole role)
	{
		// Unknown roles throw, so a new LoggingRole value must be added here before Initialize can
		// be called with it.
		return role switch
		{
			LoggingRole.Gaea => string.Empty,
			LoggingRole.Swarm => "-Swarm",
			LoggingRole.SwarmHost => "-SwarmHost",
			LoggingRole.NetworkBuilder => "-NetworkBuilder",
			_ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
		};
	}

	/// <summary>
	/// Specifies logs to be added to the licensing log file
	/// </summary>
	private static bool EventLogFilter(LogEvent evt)
	{
		// Events without a SourceContext, for example plain Log.Information calls, never reach the
		// licensing log.
		if (!evt.Properties.TryGetValue("SourceContext", out var value))
		{
			return false;
		}

		// Only a string scalar that equals "Licensing" exactly matches; other value kinds are
		// rejected.
		if (value is ScalarValue scalarValue && scalarValue.Value is string typeName)
		{
			return typeName == "Licensing";
		}

		return false;
	}
}
