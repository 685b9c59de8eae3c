/*
 * Reads and writes maps through GrawSerializer, which handles both directions.
 */
#region Using Directives


#endregion

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class GRAW : FileFormat
{
    #region Methods

    public override string Extension => ".graw";

    public override string Name => "Gaea Raw";

    public override bool CanRead => true;

    public override bool CanWriteMap => true;

    public override Map Read(string filename)
    {
        // GrawSerializer.Read returns a tuple; only its first item, the Map, is kept.
        var data = GrawSerializer.Read(filename);

        // Create the Map
        Map map = data.Item1;
        return map;
    }

    public override void WriteMap(string filename, Map map)
    {
        // The map is written with an empty list of string key/value pairs.
        GrawSerializer.Write(filename, map, Array.Empty<KeyValuePair<string, string>>());
    }

    #endregion
}
