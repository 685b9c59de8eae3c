using MessagePack.Formatters;

namespace DalsaTec.Gaea.Engine.Services.IO;

/// <summary>
/// NormalFile is 0, so it is the default.
/// </summary>
public enum JsonOptions
{
	/// <summary>
	/// Basic JSON writer, no options required.
	/// </summary>
	NormalFile,

	/// <summary>
	/// Options based JSON writer.
	/// </summary>
	OptionsFile
}
