/*
 * Sets up the session logging pipeline. Initialize sends every event to a dated file, to the
 * in-memory messages writer, and, filtered by a "License" SourceContext, to the licensing writer.
 * SelfCheck and other callers then log through the global Serilog logger. A separate sink and hub
 * let any module register one text target for live output. The target is swapped under a lock, and
 * text is written to it outside the lock. User notifications go through a static event that
 * callers raise directly.
 */
using System;
using System.IO;
using System.Threading;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.Async;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Logging.
/// </summary>
public static class Logging
{
    /// <summary> Plain text log template. </summary>
    private const string PlainTextLogTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary> Verbose file output template. </summary>
    private const string VerboseFileOutputTemplate = "{Timestamp:HH:mm:ss} {Level:u3} {Message:lj}{NewLine}{Exception}";

    /// <summary> Messages writer.</summary>
    internal static readonly StringWriter messages = new ();

    /// <summary> Synchronized wrapper over the messages writer.</summary>
    private static readonly TextWriter syncMessages = TextWriter.Synchronized(messages);

    /// <summary> License messages writer.</summary>
    internal static readonly StringWriter licensing = new ();

    /// <summary>
    /// Gets the session identifier.
    /// </summary>
    public static Guid SessionId { get; private set; } = Guid.NewGuid();

    /// <summary> Gets the logged messages.</summary>
    public static string Messages { get { lock (syncMessages) return messages.ToString(); } }

    /// <summary> Gets the logged license messages.</summary>
    public static string Licensing => licensing.ToString();

    /// <summary> The log.</summary>
    public static ILogger LicenseLog { get; private set; } = Log.Logger;

    /// <summary>
    /// Notify User handler.
    /// </summary>
    /// <param name="text">Log message to relay.</param>
    /// <param name="endSession"> Is this the end of a cloud session.</param>
    public delegate void NotifyUserHandler(string text, bool endSession);

    /// <summary>
    /// Initializes the specified verbose.
    /// </summary>
    /// <param name="verbose">if set to <c>true</c> [verbose].</param>
    public static void Initialize(bool verbose=false, LoggingRole role = LoggingRole.Gaea)
    {
        // The logs folder must exist before the file sink opens its path, and CreateDirectory does
        // nothing if it is already there.
        Directory.CreateDirectory(Paths.Logs);

        Log.CloseAndFlush(); // otherwise blocks on writing logging file below
        // Each Initialize call starts a new session id, so files and events from a
        // re-initialization carry a different SessionId than earlier ones.
        SessionId = Guid.NewGuid();

        var roleSuffix = GetRoleSuffix(role);
        var verboseSuffix = verbose ? "-verbose" : string.Empty;
        // The name is a yyMMdd-HHmmss local timestamp followed by the role and verbose suffixes,
        // so a verbose Swarm session ends in "-swarm-verbose.log" and a plain Gaea session ends in
        // just ".log".
        var logPath = Path.Combine(Paths.Logs, $"{DateTime.Now:yyMMdd-HHmmss}{roleSuffix}{verboseSuffix}.log");
        // This level limits only the file sink. The logger minimum and the messages writer stay at
        // Verbose, so the in-memory text always holds every event.
        var level = verbose ? LogEventLevel.Verbose : LogEventLevel.Information; // Core logging level

        // The fifth File argument caps the file at 25*255*255 = 1,625,625 bytes, and the false
        // after it keeps writes unbuffered. The file and messages sinks are wrapped in Async,
        // while the licensing sub-logger writes synchronously.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.WithProperty("SessionId", SessionId)
            .Enrich.WithProperty("Role", role)
            .WriteTo.Async(x => x.File(logPath, level, VerboseFileOutputTemplate, null, 25 * byte.MaxValue * byte.MaxValue, null, false, false, null))
            .WriteTo.Async(x => x.TextWriter( syncMessages, LogEventLevel.Verbose, PlainTextLogTemplate,null,null))
            .WriteTo.WriteToTextTarget()
            .WriteTo.Logger(x =>
            {
                // Only events carrying SourceContext "License" reach the licensing writer.
                // LicenseLog below is the logger that stamps that property.
                x.Filter.ByIncludingOnly(IsLicensing)
                .WriteTo.TextWriter(licensing, LogEventLevel.Verbose, "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");
            }, restrictedToMinimumLevel: LogEventLevel.Verbose)
            .CreateLogger();

        // This is reassigned on every Initialize. Before the first call it still holds whatever
        // Log.Logger was at type initialization.
        LicenseLog = Log.ForContext("SourceContext", "License");

        // This is the first event of the new session, written after the pipeline is built so that
        // it lands in the new file.
        Log.Information("Logging session {sessionId} for role {role}", SessionId, role);
    }

    /// <summary>
    /// Selfs the check.
    /// </summary>
    public static void SelfCheck()
    {
        // These lines go through whatever Log.Logger is current, so they reach the session file
        // only if Initialize has already run.
        try
        {
            var asmName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            // ToString(3) gives major.minor.build, e.g. 2.1.0. A missing version logs as null.
            Log.Information("Version={version}", asmName.Version?.ToString(3));
            Log.Information("Framework={runtime}", Environment.Version);
            // The concatenation just forms the template "OS={os}", the same as a single literal.
            Log.Information("OS=" + "{os}", Environment.OSVersion);
            Log.Information("Machine=" + "{name}", Environment.MachineName);
            Log.Information("Path=" + "{path}", Environment.ProcessPath);
            Log.Information("CurrentDirectory=" + "{path}", Environment.CurrentDirectory);
            Log.Information("ProcessorCount={count}", Environment.ProcessorCount);
        }
        catch (Exception ex)
        {
            // A failure partway through keeps the lines already logged and records the exception
            // instead of throwing to the caller.
            Log.Error(ex, "Unable to self check.");
        }
    }

    /// <summary>
    /// Shutdown the logging system.
    /// </summary>
    public static void Shutdown() => Log.CloseAndFlush();

    /// <summary> Gets the role suffix.</summary>
    /// <param name="role">The role.</param>
    /// <returns>System.String.</returns>
    private static string GetRoleSuffix(LoggingRole role)
    {
        // Gaea has no suffix. An undefined enum value throws here, and at that point Initialize
        // has already closed the previous logger.
        return role switch
        {
            LoggingRole.Gaea => string.Empty,
            LoggingRole.Swarm => "-swarm",
            LoggingRole.SwarmHost => "-swarmhost",
            LoggingRole.NetworkBuilder => "-nb",
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, null)
        };
    }

    /// <summary> Is the log message from a license.</summary>
    /// <param name="logEvent">The log event.</param>
    /// <returns><c>true</c> if the log even is from a license, <c>false</c> otherwise.</returns>
    private static bool IsLicensing(LogEvent logEvent)
    {
        // ForContext stores SourceContext as a scalar string. Events without it, or with a
        // non-string value, are excluded.
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContext))
            if (sourceContext is ScalarValue { Value: string sourceContextText })
                return sourceContextText == "License";

        return false;
    }

    /// <summary>
    /// Handlers run synchronously on the thread that calls RaiseNotifyUser.
    /// </summary>
    public static event NotifyUserHandler? NotifyUser;

    /// <summary>
    /// With no subscribers the null-conditional call does nothing, so notifications raised before
    /// the interface subscribes are lost.
    /// </summary>
    public static void RaiseNotifyUser(string text, bool endSession = false) =>
        NotifyUser?.Invoke(text, endSession);
}

/// <summary> Sink that writes to the shared <see cref="LogTextTargetHub"/>.</summary>
public sealed class LogTextTargetSink : ILogEventSink
{
    /// <summary>The text format.</summary>
    private readonly ITextFormatter _textFormatter;

    /// <summary>Initializes a new instance of the <see cref="LogTextTargetSink"/> class.</summary>
    /// <param name="outputTemplate">The output template.</param>
    public LogTextTargetSink(string outputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}") =>
        _textFormatter = new Serilog.Formatting.Display.MessageTemplateTextFormatter(outputTemplate);

    /// <summary> <inheritdoc /></summary>
    /// <param name="logEvent">The log event.</param>
    public void Emit(LogEvent logEvent)
    {
        // Each event is rendered into its own StringWriter, so concurrent Emit calls share no
        // buffer.
        ArgumentNullException.ThrowIfNull(logEvent);
        using var writer = new StringWriter();
        _textFormatter.Format(logEvent, writer);
        // If no target is assigned, the rendered text is simply discarded.
        LogTextTargetHub.WriteText(writer.ToString());
    }
}

/// <summary> Configuration extensions for writing log output to any ILogTextTarget.</summary>
public static class LoggerConfigurationExtensions
{
    /// <summary> Writes events to whichever ILogTextTarget is assigned to LogTextTargetHub.Target.</summary>
    /// <param name="sinkConfiguration">Logger sink configuration.</param>
    /// <param name="restrictedToMinimumLevel">Minimum event level (default Information).</param>
    /// <param name="outputTemplate">Output template.</param>
    /// <returns>Configured LoggerConfiguration.</returns>
    public static LoggerConfiguration WriteToTextTarget(
        this LoggerSinkConfiguration sinkConfiguration,
        LogEventLevel restrictedToMinimumLevel = LogEventLevel.Information,
        string outputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    {
        ArgumentNullException.ThrowIfNull(sinkConfiguration);
        // Events below restrictedToMinimumLevel, which is Information by default, never reach the
        // sink.
        return sinkConfiguration.Sink(new LogTextTargetSink(outputTemplate), restrictedToMinimumLevel);
    }
}

/// <summary>Static hub allowing any module to set a log text target without depending on the sink.</summary>
public static class LogTextTargetHub
{
    /// <summary>Lock for thread safety.</summary>
    private static readonly Lock Gate = new ();
    /// <summary>Gets or sets the current log text target.</summary>
    // ReSharper disable InconsistentlySynchronizedField
    public static ILogTextTarget? Target
    {
        // The lock makes a read during a concurrent set see either the old target or the new one,
        // never a torn value.
        get { using (Gate.EnterScope()) return _target; }
        set { using (Gate.EnterScope()) _target = value; }
    }
    // ReSharper restore InconsistentlySynchronizedField

    /// <summary>Current log text target.</summary>
    private static ILogTextTarget? _target;

    /// <summary>Writes text to the current target if set.</summary>
    /// <param name="text">Log message text.</param>
    internal static void WriteText(string text)
    {
        // Only the reference is copied under the lock.
        ILogTextTarget? target;
        // ReSharper disable once InconsistentlySynchronizedField
        using (Gate.EnterScope())
            target = _target;
        // Write runs outside the lock, so a slow target does not block setters. A target cleared
        // concurrently may still receive this one last write.
        target?.Write(text);
    }

    /// <summary>Clears the specified target if it is currently set.</summary>
    /// <param name="target">Target to clear.</param>
    public static void Clear(ILogTextTarget target)
    {
        // Clearing compares by reference, so a component that unregisters itself cannot remove a
        // newer target that another module has since assigned.
        ArgumentNullException.ThrowIfNull(target);
        using (Gate.EnterScope())
            if (ReferenceEquals(_target, target))
                _target = null;
    }
}
