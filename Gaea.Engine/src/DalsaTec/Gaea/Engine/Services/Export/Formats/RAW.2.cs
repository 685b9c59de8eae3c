using System;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Services.Export.Formats;

public sealed class RAW : FileFormat
{
    #region FILE INFO
    public override string Extension { get { return ".raw"; } }
    public override string Name { get { return "RAW Data"; } }
    #endregion

    /// <summary>
    /// If active, the file can be read.
    /// </summary>
    public override bool CanRead => true;

    /// <summary>
    /// If active, the file can be written.
    /// </summary>
    public override bool CanWriteMap => true;

    RawSampleType sampleType;

    /// <summary>
    /// The sample type for the file.
    /// </summary>
    public RawSampleType SampleType
    {
        get { return sampleType; }
        set { sampleType = value; }
    }

    int readWidth;

    /// <summary>
    /// The reading width.
    /// </summary>
    public int ReadWidth
    {
        get { return readWidth; }
        set { readWidth = value; }
    }

    int readChannels = 1;

    /// <summary>
    /// Amount of channels to read from surface - If 0, will automatically determine how many channels to read.
    /// </summary>
    public int ReadChannels
    {
        get => readChannels;
        set => readChannels = value;
    }

    /// <summary>
    /// Read the file.
    /// </summary>
    /// <param name="filename">The file name to read.</param>
    /// <returns>Data read from the file.</returns>
    public override Map Read(string filename)
    {
        // Only zero and negative widths are rejected here, even though the message asks for 2 or
        // more.
        if (readWidth <= 0)
            throw new InvalidOperationException("ReadWidth must be 2 or greater");

        // The file is read as 32-bit floats whatever SampleType says, so this reads back only
        // files written as float.
        return MapConversions.FromInterleaved(RawFileIO.ReadArray<float>(filename), ReadWidth, ReadChannels);
    }

    /// <summary>
    /// Write the file.
    /// </summary>
    /// <param name="filename">The file name to write.</param>
    /// <param name="map">The map to write.</param>
    public override void WriteMap(string filename, Map map)
    {
        float[] data = MapExtensions.ToFloatArray(map);

        // UInt16 and Float16 return early, and every other sample type falls through to 32-bit
        // float output.
        switch (SampleType)
        {
            case RawSampleType.UInt16:
                WriteUShort(filename, data);
                return;
            case RawSampleType.Float16:
                WriteHalf(filename, data);
                return;
        }

        RawFileIO.WriteArray<float>(filename, data);
    }

    private static void WriteUShort(string filename, float[] data)
    {
        var output = new ushort[data.Length];
        // Values are taken to be 0..1 and scaled to 0..65535. Example: 0.5 becomes 32767 once the
        // fraction is cut off.
        Parallel.For(0, data.Length, i => output[i] = (ushort)(ushort.MaxValue * data[i]));
        RawFileIO.WriteArray(filename, output);
    }


    private static void WriteHalf(string filename, float[] data)
    {
        var output = new Half[data.Length];
        // The cast rounds to half precision, and values outside the half range become infinity.
        Parallel.For(0, data.Length, i => output[i] = (Half)data[i]);
        RawFileIO.WriteArray(filename, output);
    }
}
