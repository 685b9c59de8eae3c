using Serilog;
using Serilog.Configuration;
using Serilog.Events;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Serilog logger configuration helpers for <see cref="LogTextTargetSink"/>.
/// </summary>
public static class LoggerConfigurationExtensions
{
	/// <summary>
	/// Sends log lines to <see cref="LogTextTargetHub.Target"/> using the default Gaea file template.
	/// Use <paramref name="sinkConfiguration"/>.<c>Logger(cfg =&gt; cfg.WriteToTextTarget())</c> when you already
	/// filter events (for example to match file logs).
	/// </summary>
	public static LoggerConfiguration WriteToTextTarget(
		this LoggerSinkConfiguration sinkConfiguration,
		LogEventLevel restrictedToMinimumLevel = LogEventLevel.Information,
		string outputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
	{
		// Argument check before the sink is created, as the other entry points do.
		ArgumentNullException.ThrowIfNull(sinkConfiguration);
		// The level filter is applied by Serilog before Emit is called, so the sink never sees
		// events below the minimum.
		return sinkConfiguration.Sink(
			new LogTextTargetSink(outputTemplate),
			restrictedToMinimumLevel);
	}
}
