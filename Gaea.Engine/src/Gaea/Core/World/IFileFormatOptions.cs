/*
 * Pairs a file format with the parameter list for it.
 */
using Gaea.Engine.Core.Parameters;

namespace Gaea.Core.World;

public interface IFileFormatOptions
{
    FileFormat Format { get; }

    ParamList Params { get; }
}
