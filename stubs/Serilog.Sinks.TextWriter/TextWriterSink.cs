// Stand-in for the Serilog.Sinks.TextWriter package (not served): writes each event, rendered with an output template, to a TextWriter.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog;

public static class TextWriterLoggerConfigurationExtensions
{
    const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    public static LoggerConfiguration TextWriter(this LoggerSinkConfiguration sinkConfiguration, TextWriter textWriter,
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum, string outputTemplate = DefaultOutputTemplate,
        IFormatProvider formatProvider = null, LoggingLevelSwitch levelSwitch = null) =>
        sinkConfiguration.Sink(new TextWriterSink(textWriter, new MessageTemplateTextFormatter(outputTemplate, formatProvider)),
            restrictedToMinimumLevel, levelSwitch);
}

sealed class TextWriterSink(TextWriter writer, ITextFormatter formatter) : ILogEventSink
{
    readonly object _sync = new();

    public void Emit(LogEvent logEvent)
    {
        lock (_sync)
        {
            formatter.Format(logEvent, writer);
            writer.Flush();
        }
    }
}
