using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Serilog sink that formats events with the same message template as file/<see cref="StringWriter"/> logs
/// and forwards each line to the current <see cref="LogTextTargetHub.Target"/>.
/// </summary>
public sealed class LogTextTargetSink : ILogEventSink
{
	private readonly ITextFormatter _formatter;

	/// <param name="outputTemplate">Serilog <c>{ }</c> template; default matches Gaea file logs.</param>
	public LogTextTargetSink(string outputTemplate = "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
	{
		// The formatter is built once per sink instance and reused for every event.
		_formatter = new MessageTemplateTextFormatter(outputTemplate);
	}

	/// <inheritdoc />
	public void Emit(LogEvent logEvent)
	{
		ArgumentNullException.ThrowIfNull(logEvent);
		// Each event gets its own writer, so concurrent Emit calls never share a buffer.
		var sw = new StringWriter();
		try
		{
			_formatter.Format(logEvent, sw);
			// When no target is set, the formatted line is dropped in the hub.
			LogTextTargetHub.WriteToTarget(sw.ToString());
		}
		finally
		{
			sw?.Dispose();
		}
	}
}
