/*
 * The parser members that Ookii.CommandLine's generator writes for a [GeneratedParser] class.
 */
using Ookii.CommandLine;

namespace DalsaTec.Gaea.SwarmHost;

public sealed partial class Arguments
{
    public static CommandLineParser<Arguments> CreateParser(ParseOptions? options = null) => new(options);
}
