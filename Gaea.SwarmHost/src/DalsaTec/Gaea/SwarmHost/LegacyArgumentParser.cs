using Ookii.CommandLine;

namespace DalsaTec.Gaea.SwarmHost;

/// <summary>
/// Parses the existing Gaea command-line arguments without exiting the host process.
/// </summary>
internal sealed class LegacyArgumentParser
{
    private readonly CommandLineParser<Arguments> _parser;

    public LegacyArgumentParser()
    {
        // Help and version switches are disabled so that parsing never prints usage and exits the
        // host process.
        _parser = Arguments.CreateParser(new ParseOptions
        {
            AutoHelpArgument = false,
            AutoVersionArgument = false,
            Mode = ParsingMode.LongShort
        });

        // Unknown arguments are ignored rather than failing the parse, so unrecognised switches do
        // not reject a command.
        _parser.UnknownArgument += (_, e) => e.Ignore = true;
    }

    public Arguments Parse(string[] args) => _parser.Parse(args);
}
