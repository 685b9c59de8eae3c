using System;
using System.Collections.Generic;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

/// <summary>
/// Describes the Gaea GRAW format.
/// </summary>
public sealed class GRAW : FileFormat
{
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanRead => true;
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override bool CanWriteMap => true;

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Extension => ".graw";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override string Name => "GRAW";

	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override Map Read(string filename)
		=> MapFileIo.LoadMap(filename).Item1;
	
	/// <summary>
	/// <inheritdoc/>
	/// </summary>
	public override void WriteMap(string filename, Map map) => MapFileIo.SaveMap(filename, map, Array.Empty<KeyValuePair<string, string>>());
}
