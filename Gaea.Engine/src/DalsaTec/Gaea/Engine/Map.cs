/*
 * Stores a two-dimensional float image as one or more channels, each a pooled array laid out row
 * by row and indexed as y * width + x, and runs vectorized per-pixel arithmetic over them. Each
 * constructor fills the channel list and then calls InitializeChannelViews, which caches the first
 * channel, an R/G/B triple and an RgbView; the indexers, Data, R, G, B and RGB read those cached
 * fields instead of the list. The arithmetic operators go through Generate, which allocates an
 * output map as wide as its widest input and passes it to a Process overload. Process splits the
 * pixels into tiles or rows, runs them through Parallel.For, and feeds the caller's function one
 * Vector<float> at a time, with inputs that have fewer channels reusing their last channel.
 * Dispose hands the channel arrays back to the pool and nulls every cached view.
 */
using Serilog;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 1591
namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Owns its channel arrays: every constructor allocates fresh channels, either empty or as copies
/// of the data it is given, so disposing this map frees only arrays it created itself.
/// </summary>
[Serializable]
public class Map : IDisposable
{
    /// <summary>
    /// A constant true. AllocateData therefore always rents from PooledArrays and Channel.Dispose
    /// always returns the array there, so the plain new float[] branch does not run.
    /// </summary>
    private static readonly bool _useArrayPool = true;
    /// <summary>
    /// The real channel list. Every field below with a double underscore, and _rgb, is derived from
    /// it in InitializeChannelViews and goes stale if the list changes without that method running
    /// again.
    /// </summary>
    private Map.Channel[] _channels;
    /// <summary>
    /// The same array object as channel 0's Data. The two-argument indexer, Data, the span
    /// conversions and IsDisposed all read it.
    /// </summary>
    private float[] __firstChannelData;
    /// <summary>
    /// The arrays behind the R, G and B views. With fewer than three channels, G and B point at the
    /// last channel's array rather than at separate storage.
    /// </summary>
    private float[] __rData;
    private float[] __gData;
    private float[] __bData;
    /// <summary>
    /// Entry c holds channel c's Data, so the three-argument indexer reaches the array in one
    /// lookup instead of going through the Channel object.
    /// </summary>
    private float[][] __channelsData;
    private Map.Channel __rChannel;
    private Map.Channel __gChannel;
    private Map.Channel __bChannel;
    /// <summary>
    /// The Map(params Map[]) constructor, and therefore Copy, sets only RenderIntent. Every other
    /// constructor leaves Info as this fresh instance.
    /// </summary>
    public MapInfo Info = new MapInfo();
    private bool _isDisposed;
    /// <summary>
    /// Width and height are kept as plain ints. The Resolution property builds a new Resolution
    /// from them on each call, so the loops below read these fields directly.
    /// </summary>
    private int _resolutionX;
    private int _resolutionY;
    private Map.RgbView _rgb;

    /// <summary>Options of an expression evaluated over maps: the output resolution and whether x and y run over 0..1.</summary>
    public class Opt
    {
        public Resolution ForceResolution { get; set; }
        public bool NormalizedCoordinates { get; set; }
    }

    /// <summary>
    /// Allocates numberOfChannels channels without clearing them, so their contents are whatever
    /// AllocateData returned. Generate relies on Process writing every pixel, and callers that need
    /// zeros use the initValues constructors or Clear. A count of zero makes InitializeChannelViews
    /// throw when it reads _channels[0].
    /// </summary>
    public Map(Resolution resolution, int numberOfChannels = 1)
    {
        this._resolutionX = resolution.X;
        this._resolutionY = resolution.Y;
        this._channels = new Map.Channel[numberOfChannels];
        for (int index = 0; index < numberOfChannels; ++index)
            this._channels[index] = new Map.Channel(this.Resolution);
        this.InitializeChannelViews();
    }

    /// <summary>
    /// Concatenates the channels of all maps in argument order, copying each channel's data. A
    /// 3-channel map followed by a 1-channel map gives 4 channels, and channel 3 is the second
    /// map's only channel. The resolution is read from maps[0], so an empty argument list throws on
    /// the first line.
    /// </summary>
    public Map(params Map[] maps)
    {
        this._resolutionX = maps[0].Resolution.X;
        this._resolutionY = maps[0].Resolution.Y;
        int length = 0;
        for (int index = 0; index < maps.Length; ++index)
            length += maps[index].NumberOfChannels;
        this._channels = new Map.Channel[length];
        int next = 0;
        for (int m = 0; m < maps.Length; ++m)
        {
            // Each source is compared with this map, whose resolution came from maps[0]. A
            // mismatch is only logged, and the copied channel keeps the source's own width and
            // height.
            Map.ValidateMapResolutions(this, maps[m]);
            for (int channel = 0; channel < maps[m].NumberOfChannels; ++channel)
                this._channels[next++] = new Map.Channel(maps[m][channel]);
        }
        // Only the first map's RenderIntent is carried over, whatever the other maps hold.
        this.Info.RenderIntent = maps[0].Info.RenderIntent;
        this.InitializeChannelViews();
    }

    /// <summary>
    /// Builds one channel per array and copies resolution.Area values from each one. A length
    /// mismatch is logged with a stack trace but not rejected. A longer array has its tail ignored,
    /// and a shorter one makes Array.Copy in the Channel constructor throw.
    /// </summary>
    public Map(Resolution resolution, params float[][] dataArrays)
    {
        this._resolutionX = resolution.X;
        this._resolutionY = resolution.Y;
        int length = dataArrays.Length;
        this._channels = new Map.Channel[length];
        for (int index = 0; index < dataArrays.Length; ++index)
        {
            if (dataArrays[index].Length != this._resolutionX * this._resolutionY)
            {
                Log.Warning($"Map constructor expects data array of length {this._resolutionX * this._resolutionY}, but array has length {dataArrays[index].Length}");
                Log.Error(StringExtensions.Sanitize(Environment.StackTrace));
            }
            this._channels[index] = new Map.Channel(resolution, dataArrays[index]);
        }
        this.InitializeChannelViews();
    }

    /// <summary>
    /// Allocates the channels and then fills them. Values are matched to channels the way
    /// Clear(params float[]) does it, so the last value repeats for any extra channels.
    /// </summary>
    public Map(Resolution resolution, int numberOfChannels, float[] initValues)
    {
        this._resolutionX = resolution.X;
        this._resolutionY = resolution.Y;
        this._channels = new Map.Channel[numberOfChannels];
        for (int index = 0; index < numberOfChannels; ++index)
            this._channels[index] = new Map.Channel(this.Resolution);
        this.InitializeChannelViews();
        // Clear(params float[]) reads values[0] before it looks at the length, so an empty
        // initValues would throw there; this branch zero-fills instead.
        if (initValues.Length == 0)
            this.Clear();
        else
            this.Clear(initValues);
    }

    /// <summary>
    /// Every channel filled with one value.
    /// </summary>
    public Map(Resolution resolution, int numberOfChannels, float initValue)
        : this(resolution, numberOfChannels, new[] { initValue })
    {
    }

    /// <summary>
    /// The finalizer leaves the channels alone, since they may still be referenced elsewhere.
    /// </summary>
    ~Map() => this.Dispose(false);

    public void Dispose()
    {
        this.Dispose(true);
        // After a full dispose the finalizer is not needed. Without this call it would still run
        // Dispose(false), which the _isDisposed check turns into a no-op.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// On Dispose, disposes every channel, which returns its array to the pool, and then drops all cached
    /// views. Any indexer or Process call after this fails because the cached arrays are null.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls stop here, so this map disposes its channels at most once.
        if (this._isDisposed)
            return;
        for (int index = 0; index < this._channels.Length; ++index)
        {
            Map.Channel channel = this._channels[index];
            // A finalizer call arrives with disposing false, so every channel is skipped and only
            // the cached fields below are cleared.
            if (channel == null || !disposing)
                continue;
            
            channel.Dispose();
        }
        // _channels itself is kept, so NumberOfChannels and this[int channel] still answer after a
        // full dispose. Each channel's Data is then null.
        this.__channelsData = (float[][])null;
        this.__firstChannelData = (float[])null;
        this.__rData = (float[])null;
        this.__gData = (float[])null;
        this.__bData = (float[])null;
        this.__rChannel = (Map.Channel)null;
        this.__gChannel = (Map.Channel)null;
        this.__bChannel = (Map.Channel)null;
        this._rgb = (Map.RgbView)null;
        this._isDisposed = true;
    }

    /// <summary>
    /// Copies each given channel into a new one, so the caller keeps ownership of the originals.
    /// The resolution comes from channels[0]. The check that all channels match runs after copying
    /// and only logs.
    /// </summary>
    public Map(params Map.Channel[] channels)
    {
        this._resolutionX = channels[0].Resolution.X;
        this._resolutionY = channels[0].Resolution.Y;
        int length = channels.Length;
        this._channels = new Map.Channel[length];
        for (int index = 0; index < channels.Length; ++index)
            this._channels[index] = new Map.Channel(channels[index]);
        Map.ValidateChannelResolutions(channels);
        this.InitializeChannelViews();
    }

    /// <summary>
    /// Deep copy through the Map(params Map[]) constructor. The channel data are duplicated into
    /// newly rented arrays, and of Info only RenderIntent is carried over.
    /// </summary>
    public Map Copy() => new Map(this);

    /// <summary>The highest and lowest value of a map.</summary>
    public static void StatsMinMax(Map map, out float max, out float min) => MapFlip.GetExtents(map, out max, out min);

    /// <summary>
    /// Must run after _channels is filled and before any indexer, Process call or RGB access.
    /// Math.Min(index, NumberOfChannels - 1) makes one channel serve R, G and B. With two channels,
    /// G and B are both channel 1.
    /// </summary>
    private void InitializeChannelViews()
    {
        this.__channelsData = new float[this.NumberOfChannels][];
        for (int index = 0; index < this.NumberOfChannels; ++index)
            this.__channelsData[index] = this._channels[index].Data;
        this.__firstChannelData = this._channels[0].Data;
        this.__rData = this._channels[0].Data;
        this.__gData = this._channels[Math.Min(1, this.NumberOfChannels - 1)].Data;
        this.__bData = this._channels[Math.Min(2, this.NumberOfChannels - 1)].Data;
        this.__rChannel = this._channels[0];
        this.__gChannel = this._channels[Math.Min(1, this.NumberOfChannels - 1)];
        this.__bChannel = this._channels[Math.Min(2, this.NumberOfChannels - 1)];
        // The view keeps references to these arrays, not copies, so a write through RGB lands
        // directly in the channels.
        this._rgb = new Map.RgbView(this.Resolution, this.__rData, this.__gData, this.__bData);
    }

    /// <summary>
    /// Reads and writes channel 0 only. With width 4, pixel (1, 2) is element 9. The two axes are
    /// not range-checked on their own, so x equal to the width reaches the first pixel of the next
    /// row.
    /// </summary>
    public float this[int x, int y]
    {
        get => this.__firstChannelData[y * this._resolutionX + x];
        set => this.__firstChannelData[y * this._resolutionX + x] = value;
    }

    /// <summary>
    /// The channel number selects the array from __channelsData; x and y are combined into an index
    /// as in the two-argument indexer.
    /// </summary>
    public float this[int channel, int x, int y]
    {
        get => this.__channelsData[channel][y * this._resolutionX + x];
        set => this.__channelsData[channel][y * this._resolutionX + x] = value;
    }

    /// <summary>
    /// Samples channel 0 only; the other channels play no part.
    /// </summary>
    public float InterpolateBilinear(
    System.Numerics.Vector2 position,
    EdgeBehaviour edgeBehaviour)
    {
        return this.__rChannel.InterpolateBilinear(position, edgeBehaviour);
    }

    /// <summary>
    /// Operates on channel 0 only and returns that element's value from before the add.
    /// </summary>
    public float AtomicAdd(int x, int y, float value)
    {
        return this.__rChannel.AtomicAdd(x, y, value);
    }

    public float InterpolateBilinear(System.Numerics.Vector2 position)
    {
        return this.__rChannel.InterpolateBilinear(position);
    }

    /// <summary>
    /// Channel 0's array itself rather than a copy, so writes to it change the map.
    /// </summary>
    public float[] Data => this.__firstChannelData;

    /// <summary>
    /// Copies exactly Resolution.Area values of channel 0 into a new array of that length.
    /// </summary>
    public float[] ToArray() => this.__rChannel.ToArray();

    /// <summary>
    /// Slices to width * height, so the span covers just the map's pixels whatever the underlying
    /// array's length.
    /// </summary>
    public static implicit operator Span<float>(Map value) => ((Span<float>) value.Data).Slice(0, value._resolutionX * value._resolutionY);

    public static implicit operator ReadOnlySpan<float>(Map value) => (ReadOnlySpan<float>) ((Span<float>) value.Data).Slice(0, value._resolutionX * value._resolutionY);

    /// <summary>
    /// Writes pixel p of channel c to array[p * channels + c]; with three channels, pixel 2 of
    /// channel 1 goes to element 7. The channels are handled one after another, and each is split
    /// into tiles that run in parallel. Tiles write disjoint slots, so no locking is needed.
    /// </summary>
    public float[] ToInterleavedArray()
    {
        int numberOfChannels = this._channels.Length;
        float[] array = new float[this.Resolution.Area * numberOfChannels];
        // tileCount * tileLength always equals width * height. For 256 x 1024 this gives 256 tiles
        // of 1024 pixels, each covering four rows.
        var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(this._resolutionX, this._resolutionY);
        // Parallel.For returns only after all its tiles finish, so the loop variable captured by
        // the lambda keeps the same channel number while the tiles run.
        for (int channel = 0; channel < numberOfChannels; ++channel)
            Parallel.For(0, tileCount, (int index)=>{
        // Tile 'index' covers pixels [index*tileLength, (index+1)*tileLength).
        int tileStart = index * tileLength;
        for(int tileEnd = (index + 1) * tileLength, pixel = tileStart; pixel < tileEnd; ++pixel)
          array[pixel * numberOfChannels + channel] = _channels[channel].Data[pixel];
            });
        return array;
    }

    /// <summary>
    /// Inverse of ToInterleavedArray: reads array[p * numberOfChannels + c] into pixel p of channel
    /// c. A wrong array length is only logged. A short array then fails inside Parallel.For, which
    /// reports it as an AggregateException, and a long array has its tail ignored.
    /// </summary>
    public static Map FromInterleavedArray(float[] array,
      Resolution resolution,
      int numberOfChannels = 3)
    {
        if (resolution.X * resolution.Y * numberOfChannels != array.Length)
        {
            Log.Warning("Length of interleaved array does not match the provided resolution");
            Log.Error(StringExtensions.Sanitize(Environment.StackTrace));
        }
        var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(resolution.X, resolution.Y);
        // The new channels are not cleared, because the loop below overwrites every pixel of every
        // channel.
        Map map = new Map(resolution, numberOfChannels);
        // As in ToInterleavedArray, Parallel.For blocks until done, so the captured channel index
        // stays fixed for each pass.
        for (int index = 0; index < numberOfChannels; ++index)
            Parallel.For(0, tileCount, (int Index) =>
            {
        int tileStart = Index * tileLength;
        for (int tileEnd = (Index + 1) * tileLength, pixel = tileStart; pixel < tileEnd; ++pixel)
          map._channels[index].Data[pixel] = array[pixel * numberOfChannels + index];
            });
        return map;
    }

    /// <summary>
    /// Returns the stored Channel object, not a copy.
    /// </summary>
    public Map.Channel this[int channel] => this._channels[channel];

    public int NumberOfChannels => this._channels.Length;

    public Map.Channel R => this.__rChannel;

    public Map.Channel G => this.__gChannel;

    public Map.Channel B => this.__bChannel;

    /// <summary>
    /// valueIndex advances after each channel but is clamped to the last value, so values {1, 2}
    /// over four channels fill 1, 2, 2, 2. values[0] is read first, so an empty array throws, while
    /// a single value fills every channel.
    /// </summary>
    public void Clear(params float[] values)
    {
        int valueIndex = 0;
        for (int c = 0; c < this._channels.Length; valueIndex = Math.Min(valueIndex + 1, values.Length - 1),
        ++c)
            this._channels[c].Clear(values[valueIndex]);
    }

    /// <summary>
    /// Zero-fills each channel's whole array, including any elements past the map's area.
    /// </summary>
    public void Clear()
    {
        foreach (Map.Channel channel in this._channels)
            channel.Clear();
    }

    /// <summary>
    /// Builds a new Resolution on each call from the stored width and height.
    /// </summary>
    public Resolution Resolution => new Resolution(this._resolutionX, this._resolutionY);

    /// <summary>
    /// Uses the cached first-channel array, which is set by construction and nulled by Dispose.
    /// </summary>
    public bool IsDisposed => this.__firstChannelData == null;

    public static Map operator +(Map map) => map;

    public static Map operator -(Map map) => Map.Negate(map);

    public static Map operator +(Map mapA, Map mapB) => Map.Add(mapA, mapB);

    public static Map operator +(Map map, float scalar) => Map.Add(map, scalar);

    public static Map operator +(float scalar, Map map) => Map.Add(map, scalar);

    public static Map operator *(Map mapA, Map mapB) => Map.Multiply(mapA, mapB);

    public static Map operator *(Map map, float scalar) => Map.Multiply(map, scalar);

    public static Map operator *(float scalar, Map map) => Map.Multiply(map, scalar);

    public static Map operator -(Map mapA, Map mapB) => Map.Subtract(mapA, mapB);

    /// <summary>
    /// Subtracting a scalar adds its negation, so it reuses Add's broadcast.
    /// </summary>
    public static Map operator -(Map map, float scalar) => Map.Add(map, -scalar);

    public static Map operator -(float scalar, Map map) => Map.Subtract(scalar, map);

    /// <summary>The inverted map: one minus each value.</summary>
    public static Map operator ~(Map map) => Map.Subtract(1f, map);

    public static Map operator /(Map mapA, Map mapB) => Map.Divide(mapA, mapB);

    public static Map operator /(Map map, float scalar) => Map.Divide(map, scalar);

    public static Map operator /(float scalar, Map map) => Map.Divide(scalar, map);

    public Map Add(Map map) => Map.Add(this, map);

    /// <summary>
    /// With two maps, the output has the larger of the two channel counts, as Generate decides.
    /// </summary>
    public static Map Add(Map mapA, Map mapB) => Map.Generate(mapA, mapB, (va,vb)=>va + vb);

    /// <summary>
    /// The scalar is broadcast into every lane before the add.
    /// </summary>
    public static Map Add(Map map, float scalar) => Map.Generate(map, (a)=>a + new System.Numerics.Vector<float>(scalar));

    public static Map Subtract(Map mapA, Map mapB) => Map.Generate(mapA, mapB, (va,vb)=>va - vb);

    public static Map Subtract(float scalar, Map map) => Map.Generate(map, (a)=>new System.Numerics.Vector<float>(scalar) - a);

    /// <summary>
    /// Multiplying by a float scales every lane by scalar.
    /// </summary>
    public static Map Multiply(Map map, float scalar) => Map.Generate(map, (a)=>a * scalar);

    public static Map Multiply(Map mapA, Map mapB) => Map.Generate(mapA, mapB,(va,vb)=> va * vb);

    public static Map Divide(Map mapA, Map mapB) => Map.Generate(mapA, mapB, (va,vb)=>
    {
        // Zero lanes of mapB become float.Epsilon before the divide. That value's reciprocal lies
        // beyond float's range, so a nonzero value over zero gives a signed infinity, and zero
        // over zero gives 0 instead of NaN.
        vb = System.Numerics.Vector.ConditionalSelect(System.Numerics.Vector.Equals(vb, System.Numerics.Vector<float>.Zero), new System.Numerics.Vector<float>(float.Epsilon), vb);
        return va / vb; 
    });

    public static Map Divide(float scalar, Map map) => Map.Generate(map, (a)=>
    {
        // Uses the same zero guard as the map-by-map divide. Scalar 2 over a zero lane becomes 2 /
        // float.Epsilon, which is +Infinity. Scalar 0 over a zero lane gives 0.
        a = System.Numerics.Vector.ConditionalSelect(System.Numerics.Vector.Equals(a, System.Numerics.Vector<float>.Zero), new System.Numerics.Vector<float>(float.Epsilon), a);
        return new System.Numerics.Vector<float>(scalar) / a; 
    });

    public static Map Divide(Map map, float scalar)
    {
        // A zero scalar becomes float.Epsilon. 1f / float.Epsilon overflows to +Infinity, so the
        // multiply turns positive values into +Infinity, negative ones into -Infinity and zeros
        // into NaN.
        if ((double) scalar == 0.0)
            scalar = float.Epsilon;
        // Multiplies by the reciprocal instead of dividing each value. For 3, that is the rounded
        // 1/3, which can differ from a true division in the last bit.
        return Map.Multiply(map, 1f / scalar);
    }

    public static Map Negate(Map map) => Map.Generate(map, (a)=>-a);

    /// <summary>
    /// Compares every map with the first and logs an error plus a stack trace for each mismatch. It
    /// never throws, so callers carry on with the mismatched maps.
    /// </summary>
    private static void ValidateMapResolutions(params Map[] maps)
    {
        for (int index = 1; index < maps.Length; ++index)
        {
            if (!maps[index].Resolution.Equals(maps[0].Resolution))
            {
                Log.Error("All maps must have the same resolution");
                Log.Error(StringExtensions.Sanitize(Environment.StackTrace));
            }
        }
    }

    /// <summary>
    /// Works like ValidateMapResolutions but over channels: it logs each mismatch and never throws.
    /// </summary>
    private static void ValidateChannelResolutions(params Map.Channel[] maps)
    {
        for (int index = 1; index < maps.Length; ++index)
        {
            if (!maps[index].Resolution.Equals(maps[0].Resolution))
            {
                Log.Error("All channels must have the same resolution");
                Log.Error(StringExtensions.Sanitize(Environment.StackTrace));
            }
        }
    }

    public Map.RgbView RGB => this._rgb;

    public int Width => this.Resolution.X;

    public int Height => this.Resolution.Y;

    /// <summary>
    /// Fills every channel of this map from a generator that takes no input. Each call to function
    /// supplies Count consecutive values, in tile order within a channel. Tiles run in parallel, so
    /// function is called from several threads at once, and calls are not ordered across tiles.
    /// </summary>
    public void Process(
      Func<System.Numerics.Vector<float>> function)
    {
        var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(this._resolutionX, this._resolutionY);
        // Count is the hardware vector width, 8 floats with 256-bit vectors. With tileLength 1001
        // that gives 125 full vectors and a one-element tail.
        int count = System.Numerics.Vector<float>.Count;
        Parallel.For(0, tileCount, (int tile) =>
        {
        int tileStart = tile * tileLength;
        // Channels are looped inside each tile, so one worker handles the same pixel range in
        // every channel.
        for (int c = 0; c < this.NumberOfChannels; ++c)
        {
          Map.Channel channel = this._channels[c];
          Span<float> span = ((Span<float>) channel.Data).Slice(tileStart, tileLength);
          int remainder = span.Length % count;
          for (int start = 0; start < span.Length - remainder; start += count)
          {
            Span<float> destination = span.Slice(start, count);
            new System.Numerics.Vector<float>((ReadOnlySpan<float>) destination);
            System.Numerics.Vector<float> vector = function();
            // CopyTo needs Count free elements in the destination, which the loop bound guarantees
            // by stopping before the remainder.
            vector.CopyTo(destination);
          }
          // The tail writes only the first remainder lanes of one extra result. The rest of the vector
          // is discarded.
          if (remainder > 0)
          {
            int start = span.Length - remainder;
            Span<float> span1 = span.Slice(start, remainder);
            System.Numerics.Vector<float> vector = function();
            for (int i = 0; i < remainder; ++i)
              span1[i] = vector[i];
          }
        }
        });
    }

    /// <summary>
    /// Runs one Parallel.For iteration per row instead of per tile, so each call knows its row.
    /// Each row gets a fresh context, and the function's results are written over that row's pixels
    /// Count at a time in every channel.
    /// </summary>
    public void Process(
      Func<Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        int count = System.Numerics.Vector<float>.Count;
        int numberOfChannels = this.NumberOfChannels;
        Parallel.For(0, this._resolutionY, (int y) =>
        {
        // The context is a local struct per row, so parallel rows never share one. It is passed to
        // function by value.
        Map.ProcessContext processContext = default(Map.ProcessContext);
        processContext.Y = new System.Numerics.Vector<float>((float) y);
        for (int c = 0; c < numberOfChannels; ++c)
        {
          // Channel holds c in every lane as a float, and sChannel holds the same index as an int.
          processContext.Channel = new System.Numerics.Vector<float>((float) c);
          processContext.sChannel = c;
          Map.Channel channel = this._channels[c];
          Span<float> span = ((Span<float>) channel.Data).Slice(y * this._resolutionX, this._resolutionX);
          int remainder = span.Length % count;
          for (int start = 0; start < span.Length - remainder; start += count)
          {
            // X is the column of this vector's first element plus PolynomialKernels.ScratchVector,
            // the lane indices 0 to Count-1, so each lane gets its own column. Y holds the row in
            // every lane.
            processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
            Span<float> destination = span.Slice(start, count);
            System.Numerics.Vector<float> vector = function(processContext);
            vector.CopyTo(destination);
          }
          // The tail's X still starts at the first leftover column. With width 10 and Count 8, the
          // tail has X 8 to 15, and only columns 8 and 9 are kept.
          if (remainder > 0)
          {
            int start = span.Length - remainder;
            processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
            Span<float> span1 = span.Slice(start, remainder);
            System.Numerics.Vector<float> vector = function(processContext);
            for (int i = 0; i < remainder; ++i)
              span1[i] = vector[i];
          }
        }
        });
    }

    /// <summary>
    /// Allocates an uncleared map and lets the generator fill it; Process writes every pixel, so no
    /// stale values remain.
    /// </summary>
    public static Map Generate(Resolution resolution,
      int numberOfChannels,
      Func<System.Numerics.Vector<float>> function)
    {
        Map map = new Map(resolution, numberOfChannels);
        map.Process(function);
        return map;
    }

    /// <summary>
    /// Does the same as the overload above but with a generator that receives coordinates, which
    /// fills the map row by row.
    /// </summary>
    public static Map Generate(Resolution resolution,
      int numberOfChannels,
      Func<Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map map = new Map(resolution, numberOfChannels);
        map.Process(function);
        return map;
    }

    /// <summary>
    /// Applies function to mapA's values and writes the results into this map. Tiling follows
    /// mapA's resolution, while the channel count follows this map. Channel c of this map reads
    /// mapA's channel min(c, last), so a one-channel mapA feeds every channel. mapA may be this
    /// map; each vector is read before its slot is written, so the work is then in place.
    /// </summary>
    public void Process(
      Map mapA,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(mapA._resolutionX, mapA._resolutionY);
        int count = System.Numerics.Vector<float>.Count;
        Parallel.For(0, tileCount, (int tile) =>
        {
        // Scratch for the tail, one per tile. It starts zeroed and only its first remainder lanes
        // are ever written, so the other lanes are 0 whenever function sees them. remainder is the
        // same for every tile and channel, because every tile has the same length.
        float[] buffer = new float[count];
        int numberOfChannels = this.NumberOfChannels;
        for (int c = 0; c < numberOfChannels; ++c)
        {
          Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
          Map.Channel channel2 = this._channels[c];
          Span<float> span1 = ((Span<float>) channel1.Data).Slice(tile * tileLength, tileLength);
          Span<float> span2 = ((Span<float>) channel2.Data).Slice(tile * tileLength, tileLength);
          // remainder counts the pixels left after the last full vector in a tile: 1001 pixels
          // with Count 8 leave 1.
          int remainder = span1.Length % count;
          for (int start = 0; start < span1.Length - remainder; start += count)
          {
            Span<float> source1 = span1.Slice(start, count);
            Span<float> destination = span2.Slice(start, count);
            System.Numerics.Vector<float> vector = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
            function(vector).CopyTo(destination);
          }
          if (remainder > 0)
          {
            int start = span1.Length - remainder;
            Span<float> span3 = span1.Slice(start, remainder);
            Span<float> span4 = span2.Slice(start, remainder);
            // Only the real pixels are copied into the buffer, so the tail reads nothing past the
            // slice.
            for (int i = 0; i < remainder; ++i)
              buffer[i] = span3[i];
            System.Numerics.Vector<float> vector = new System.Numerics.Vector<float>(buffer);
            System.Numerics.Vector<float> source1 = function(vector);
            for (int i = 0; i < remainder; ++i)
              span4[i] = source1[i];
          }
        }
        });
    }

    /// <summary>
    /// The row-wise form of the overload above, which also passes each vector's coordinates. Rows
    /// of both mapA and this map are sliced with this map's width.
    /// </summary>
    public void Process(
      Map mapA,
      Func<System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        int count = System.Numerics.Vector<float>.Count;
        int numberOfChannels = this.NumberOfChannels;
        Parallel.For(0, this._resolutionY, (int y) =>
        {
        // Scratch for the tail, one per row. Lanes past remainder stay 0, as in the tile version.
        float[] buffer = new float[count];
        Map.ProcessContext processContext = default(Map.ProcessContext);
        processContext.Y = new System.Numerics.Vector<float>((float) y);
        for (int c = 0; c < numberOfChannels; ++c)
        {
          processContext.Channel = new System.Numerics.Vector<float>((float) c);
          processContext.sChannel = c;
          // As with tiling, a map with fewer channels supplies its last channel for every higher
          // c.
          Map.Channel channel1 = mapA._channels[Math.Min(c, mapA.NumberOfChannels - 1)];
          Map.Channel channel2 = this._channels[c];
          Span<float> span1 = ((Span<float>) channel1.Data).Slice(y * this._resolutionX, this._resolutionX);
          Span<float> span2 = ((Span<float>) channel2.Data).Slice(y * this._resolutionX, this._resolutionX);
          int remainder = span1.Length % count;
          for (int start = 0; start < span1.Length - remainder; start += count)
          {
            processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
            Span<float> source1 = span1.Slice(start, count);
            Span<float> destination = span2.Slice(start, count);
            System.Numerics.Vector<float> vector = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
            function(vector, processContext).CopyTo(destination);
          }
          if (remainder > 0)
          {
            int start = span1.Length - remainder;
            processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
            Span<float> span3 = span1.Slice(start, remainder);
            Span<float> span4 = span2.Slice(start, remainder);
            for (int i = 0; i < remainder; ++i)
              buffer[i] = span3[i];
            System.Numerics.Vector<float> vector = new System.Numerics.Vector<float>(buffer);
            System.Numerics.Vector<float> source1 = function(vector, processContext);
            for (int i = 0; i < remainder; ++i)
              span4[i] = source1[i];
          }
        }
        });
    }

    /// <summary>
    /// In place: this map is both the input and the output.
    /// </summary>
    public void Process(
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        this.Process(this, function);
    }

    /// <summary>
    /// The in-place form of the coordinate-aware single-input overload.
    /// </summary>
    public void Process(
      Func<System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        this.Process(this, function);
    }

    /// <summary>
    /// The output takes mapA's resolution and channel count, so every output channel has a matching
    /// input channel.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map map = new Map(mapA.Resolution, mapA.NumberOfChannels);
        map.Process(mapA, function);
        return map;
    }

    /// <summary>
    /// Same as above, with the function also given each vector's column, row and channel.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Func<System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map map = new Map(mapA.Resolution, mapA.NumberOfChannels);
        map.Process(mapA, function);
        return map;
    }

    /// <summary>
    /// Combines two inputs lane by lane into this map. Resolutions are checked but a mismatch is
    /// only logged, and tiling uses mapA's size. Each input supplies channel min(c, its last), so a
    /// 3-channel mapA with a 1-channel mapB pairs every channel of mapA with mapB's channel 0.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB);
    var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(mapA._resolutionX, mapA._resolutionY);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, tileCount, tile =>
    {
      // Tail scratch for both inputs. As in the single-input version, lanes past remainder stay 0
      // for the whole tile.
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      for (int c = 0; c < numberOfChannels; ++c)
      {
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(tile * tileLength, tileLength);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(tile * tileLength, tileLength);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(tile * tileLength, tileLength);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> destination = span3.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          // The result goes only into this map's channel c; the two input spans are just read.
          function(vector1, vector2).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          Span<float> span4 = span1.Slice(start, remainder);
          Span<float> span5 = span2.Slice(start, remainder);
          Span<float> span6 = span3.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span4[i];
            buffer2[i] = span5[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = function(vector1, vector2);
          for (int i = 0; i < remainder; ++i)
            span6[i] = vector3[i];
        }
      }
    });
    }

    /// <summary>
    /// The row-wise two-input form that passes coordinates. The rows of mapA, mapB and this map are
    /// all sliced with this map's width.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, this._resolutionY, y =>
    {
      // Scratch buffers for one row, zero beyond the first remainder lanes.
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      Map.ProcessContext processContext = default(Map.ProcessContext);
      processContext.Y = new System.Numerics.Vector<float>((float) y);
      for (int c = 0; c < numberOfChannels; ++c)
      {
        processContext.Channel = new System.Numerics.Vector<float>((float) c);
        processContext.sChannel = c;
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(y * this._resolutionX, this._resolutionX);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> destination = span3.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          function(vector1, vector2, processContext).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> span4 = span1.Slice(start, remainder);
          Span<float> span5 = span2.Slice(start, remainder);
          Span<float> span6 = span3.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span4[i];
            buffer2[i] = span5[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = function(vector1, vector2, processContext);
          for (int i = 0; i < remainder; ++i)
            span6[i] = vector3[i];
        }
      }
    });
    }

    /// <summary>
    /// Uses this map as mapA, so the results overwrite this map's own values in place.
    /// </summary>
    public void Process(
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, function);
    }

    /// <summary>
    /// The same in-place pairing, with coordinates passed to the function.
    /// </summary>
    public void Process(
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, function);
    }

    /// <summary>
    /// The channel count is the larger of the two inputs, so 3 and 1 give 3, and the shorter input
    /// repeats its last channel. The resolution check here only logs, and Process repeats it.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB));
        map.Process(mapA, mapB, function);
        return map;
    }

    /// <summary>
    /// The coordinate-aware form of the two-input Generate, with the same channel count rule.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB));
        map.Process(mapA, mapB, function);
        return map;
    }

    /// <summary>
    /// Three inputs combined lane by lane into this map, with the same tiling, channel fallback and
    /// tail handling as the two-input version.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC);
    var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(mapA._resolutionX, mapA._resolutionY);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, tileCount, (tile) =>
    {
      // One zeroed scratch buffer per input, so the function sees 0 in tail lanes that hold no
      // pixel.
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      float[] buffer3 = new float[count];
      for (int c = 0; c < numberOfChannels; ++c)
      {
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = mapC[Math.Min(c, mapC.NumberOfChannels - 1)];
        Map.Channel channel4 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(tile * tileLength, tileLength);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(tile * tileLength, tileLength);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(tile * tileLength, tileLength);
        Span<float> span4 = ((Span<float>) channel4.Data).Slice(tile * tileLength, tileLength);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> source3 = span3.Slice(start, count);
          Span<float> destination = span4.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source3);
          // All three source vectors are read before the destination slice is written, so any
          // input may also be this map.
          function(vector1, vector2, vector3).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          Span<float> span5 = span1.Slice(start, remainder);
          Span<float> span6 = span2.Slice(start, remainder);
          Span<float> span7 = span3.Slice(start, remainder);
          Span<float> span8 = span4.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span5[i];
            buffer2[i] = span6[i];
            buffer3[i] = span7[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>(buffer3);
          System.Numerics.Vector<float> vector4 = function(vector1, vector2, vector3);
          for (int i = 0; i < remainder; ++i)
            span8[i] = vector4[i];
        }
      }
    });
    }

    /// <summary>
    /// The row-wise three-input form; X, Y and Channel are set before each call as in the other
    /// context overloads.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, this._resolutionY, y =>
    {
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      float[] buffer3 = new float[count];
      Map.ProcessContext processContext = default(Map.ProcessContext);
      processContext.Y = new System.Numerics.Vector<float>((float) y);
      for (int c = 0; c < numberOfChannels; ++c)
      {
        processContext.Channel = new System.Numerics.Vector<float>((float) c);
        processContext.sChannel = c;
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = mapC[Math.Min(c, mapC.NumberOfChannels - 1)];
        Map.Channel channel4 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span4 = ((Span<float>) channel4.Data).Slice(y * this._resolutionX, this._resolutionX);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> source3 = span3.Slice(start, count);
          Span<float> destination = span4.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source3);
          function(vector1, vector2, vector3, processContext).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          // As in every context overload, the tail's X runs past the row end, and the results for
          // those lanes are dropped.
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> span5 = span1.Slice(start, remainder);
          Span<float> span6 = span2.Slice(start, remainder);
          Span<float> span7 = span3.Slice(start, remainder);
          Span<float> span8 = span4.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span5[i];
            buffer2[i] = span6[i];
            buffer3[i] = span7[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>(buffer3);
          System.Numerics.Vector<float> vector4 = function(vector1, vector2, vector3, processContext);
          for (int i = 0; i < remainder; ++i)
            span8[i] = vector4[i];
        }
      }
    });
    }

    /// <summary>
    /// Uses this map as the first input and writes the results back into it.
    /// </summary>
    public void Process(
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, mapC, function);
    }

    public void Process(
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, mapC, function);
    }

    /// <summary>
    /// The output has as many channels as the widest of the three inputs and mapA's resolution.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB, mapC));
        map.Process(mapA, mapB, mapC, function);
        return map;
    }

    /// <summary>
    /// The coordinate-aware form of the three-input Generate.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Map mapC,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB, mapC));
        map.Process(mapA, mapB, mapC, function);
        return map;
    }

    /// <summary>
    /// Four inputs combined lane by lane into this map, following the same scheme as the
    /// three-input version.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC, mapD);
    var (tileCount, tileLength) = Map.MapUtilities.ComputeTiling(mapA._resolutionX, mapA._resolutionY);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, tileCount, (tile) =>
    {
      // Four tail buffers per tile, each zero past remainder.
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      float[] buffer3 = new float[count];
      float[] buffer4 = new float[count];
      for (int c = 0; c < numberOfChannels; ++c)
      {
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = mapC[Math.Min(c, mapC.NumberOfChannels - 1)];
        Map.Channel channel4 = mapD[Math.Min(c, mapD.NumberOfChannels - 1)];
        Map.Channel channel5 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(tile * tileLength, tileLength);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(tile * tileLength, tileLength);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(tile * tileLength, tileLength);
        Span<float> span4 = ((Span<float>) channel4.Data).Slice(tile * tileLength, tileLength);
        Span<float> span5 = ((Span<float>) channel5.Data).Slice(tile * tileLength, tileLength);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> source3 = span3.Slice(start, count);
          Span<float> source4 = span4.Slice(start, count);
          Span<float> destination = span5.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source3);
          System.Numerics.Vector<float> vector4 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source4);
          function(vector1, vector2, vector3, vector4).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          Span<float> span6 = span1.Slice(start, remainder);
          Span<float> span7 = span2.Slice(start, remainder);
          Span<float> span8 = span3.Slice(start, remainder);
          Span<float> span9 = span4.Slice(start, remainder);
          Span<float> span10 = span5.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span6[i];
            buffer2[i] = span7[i];
            buffer3[i] = span8[i];
            buffer4[i] = span9[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>(buffer3);
          System.Numerics.Vector<float> vector4 = new System.Numerics.Vector<float>(buffer4);
          System.Numerics.Vector<float> vector5 = function(vector1, vector2, vector3, vector4);
          for (int i = 0; i < remainder; ++i)
            span10[i] = vector5[i];
        }
      }
    });
    }

    /// <summary>
    /// The row-wise four-input form with coordinates.
    /// </summary>
    public void Process(
      Map mapA,
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC, mapD);
    int count = System.Numerics.Vector<float>.Count;
    int numberOfChannels = this.NumberOfChannels;
    Parallel.For(0, this._resolutionY, y =>
    {
      float[] buffer1 = new float[count];
      float[] buffer2 = new float[count];
      float[] buffer3 = new float[count];
      float[] buffer4 = new float[count];
      Map.ProcessContext processContext = default(Map.ProcessContext);
      processContext.Y = new System.Numerics.Vector<float>((float) y);
      for (int c = 0; c < numberOfChannels; ++c)
      {
        processContext.Channel = new System.Numerics.Vector<float>((float) c);
        processContext.sChannel = c;
        Map.Channel channel1 = mapA[Math.Min(c, mapA.NumberOfChannels - 1)];
        Map.Channel channel2 = mapB[Math.Min(c, mapB.NumberOfChannels - 1)];
        Map.Channel channel3 = mapC[Math.Min(c, mapC.NumberOfChannels - 1)];
        Map.Channel channel4 = mapD[Math.Min(c, mapD.NumberOfChannels - 1)];
        Map.Channel channel5 = this._channels[c];
        Span<float> span1 = ((Span<float>) channel1.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span2 = ((Span<float>) channel2.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span3 = ((Span<float>) channel3.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span4 = ((Span<float>) channel4.Data).Slice(y * this._resolutionX, this._resolutionX);
        Span<float> span5 = ((Span<float>) channel5.Data).Slice(y * this._resolutionX, this._resolutionX);
        int remainder = span1.Length % count;
        for (int start = 0; start < span1.Length - remainder; start += count)
        {
          // The column vector is rebuilt for each step because start moves by Count. With Count 8,
          // the second step gives columns 8 to 15.
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> source1 = span1.Slice(start, count);
          Span<float> source2 = span2.Slice(start, count);
          Span<float> source3 = span3.Slice(start, count);
          Span<float> source4 = span4.Slice(start, count);
          Span<float> destination = span5.Slice(start, count);
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source3);
          System.Numerics.Vector<float> vector4 = new System.Numerics.Vector<float>((ReadOnlySpan<float>) source4);
          function(vector1, vector2, vector3, vector4, processContext).CopyTo(destination);
        }
        if (remainder > 0)
        {
          int start = span1.Length - remainder;
          processContext.X = new System.Numerics.Vector<float>((float) start) + PolynomialKernels.ScratchVector;
          Span<float> span6 = span1.Slice(start, remainder);
          Span<float> span7 = span2.Slice(start, remainder);
          Span<float> span8 = span3.Slice(start, remainder);
          Span<float> span9 = span4.Slice(start, remainder);
          Span<float> span10 = span5.Slice(start, remainder);
          for (int i = 0; i < remainder; ++i)
          {
            buffer1[i] = span6[i];
            buffer2[i] = span7[i];
            buffer3[i] = span8[i];
            buffer4[i] = span9[i];
          }
          System.Numerics.Vector<float> vector1 = new System.Numerics.Vector<float>(buffer1);
          System.Numerics.Vector<float> vector2 = new System.Numerics.Vector<float>(buffer2);
          System.Numerics.Vector<float> vector3 = new System.Numerics.Vector<float>(buffer3);
          System.Numerics.Vector<float> vector4 = new System.Numerics.Vector<float>(buffer4);
          System.Numerics.Vector<float> vector5 = function(vector1, vector2, vector3, vector4, processContext);
          for (int i = 0; i < remainder; ++i)
            span10[i] = vector5[i];
        }
      }
    });
    }

    /// <summary>
    /// Uses this map as the first of the four inputs, in place.
    /// </summary>
    public void Process(
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, mapC, mapD, function);
    }

    /// <summary>
    /// The in-place four-input form with coordinates.
    /// </summary>
    public void Process(
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        this.Process(this, mapB, mapC, mapD, function);
    }

    /// <summary>
    /// The output has as many channels as the widest of the four inputs, and the narrower ones
    /// repeat their last channel.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC, mapD);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB, mapC, mapD));
        map.Process(mapA, mapB, mapC, mapD, function);
        return map;
    }

    /// <summary>
    /// The coordinate-aware form of the four-input Generate.
    /// </summary>
    public static Map Generate(
      Map mapA,
      Map mapB,
      Map mapC,
      Map mapD,
      Func<System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, System.Numerics.Vector<float>, Map.ProcessContext, System.Numerics.Vector<float>> function)
    {
        Map.ValidateMapResolutions(mapA, mapB, mapC, mapD);
        Map map = new Map(mapA.Resolution, Map.MapUtilities.MaxChannelCount(mapA, mapB, mapC, mapD));
        map.Process(mapA, mapB, mapC, mapD, function);
        return map;
    }

    /// <summary>
    /// Coordinates for one vector in the context overloads. X holds each lane's column, Y the row
    /// and Channel the channel, all as floats in every lane; sChannel holds the channel as a plain
    /// int.
    /// </summary>
    public struct ProcessContext
    {
        public System.Numerics.Vector<float> X;
        public System.Numerics.Vector<float> Y;
        public System.Numerics.Vector<float> Channel;
        public int sChannel;
    }

    /// <summary>
    /// One plane of floats rented from PooledArrays. Width and height are stored apart from the
    /// array, and copies, spans and ToArray all use width * height rather than the array's length.
    /// </summary>
    [Serializable]
    public class Channel : IDisposable
    {
        private float[] _data;
        private int _resolutionX;
        private int _resolutionY;
        private bool _isDisposed;

        /// <summary>
        /// Rents an array for width * height values and does not clear it.
        /// </summary>
        public Channel(Resolution resolution)
        {
            this._resolutionX = resolution.X;
            this._resolutionY = resolution.Y;
            this._data = this.AllocateData(this._resolutionX * this._resolutionY);
        }

        /// <summary>
        /// Copies the other channel's width * height values into a newly rented array, so the two
        /// channels share no storage.
        /// </summary>
        public Channel(Map.Channel other)
        {
            this._resolutionX = other._resolutionX;
            this._resolutionY = other._resolutionY;
            int area = this._resolutionX * this._resolutionY;
            this._data = this.AllocateData(area);
            Map.MapUtilities.CopyArray(other._data, 0, this._data, 0, area);
        }

        /// <summary>
        /// Copies resolution.Area values from data. A shorter data array makes Array.Copy throw
        /// ArgumentException, and a longer one has its tail ignored.
        /// </summary>
        public Channel(Resolution resolution, float[] data)
        {
            this._resolutionX = resolution.X;
            this._resolutionY = resolution.Y;
            this._data = this.AllocateData(this._resolutionX * this._resolutionY);
            Map.MapUtilities.CopyArray(data, 0, this._data, 0, resolution.Area);
        }

        /// <summary>
        /// Unlike Map's finalizer, this one runs Dispose(true), so a channel that is never disposed
        /// still returns its array to the pool when collected.
        /// </summary>
        ~Channel() => this.Dispose(true);

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._isDisposed)
                return;
            // Exchange takes the array and leaves null in one atomic step, so if two threads
            // dispose at once only one of them receives the array and returns it.
            float[] data1 = Interlocked.Exchange(ref this._data, (float[]) null);
            if (data1 != null && Map._useArrayPool)
                Map.PooledArrays.Return(data1);
            this._isDisposed = true;
        }

        public float this[int x, int y]
        {
            // Indexes y * width + x into this channel's array alone.
            get => this._data[y * this._resolutionX + x];
            set => this._data[y * this._resolutionX + x] = value;
        }

        /// <summary>
        /// Null once the channel is disposed.
        /// </summary>
        public float[] Data => this._data;

        /// <summary>
        /// Limited to width * height elements, whatever the rented array's length.
        /// </summary>
        public static implicit operator Span<float>(Map.Channel value) => ((Span<float>) value.Data).Slice(0, value._resolutionX * value._resolutionY);

        public static implicit operator ReadOnlySpan<float>(Map.Channel value) => (ReadOnlySpan<float>) ((Span<float>) value.Data).Slice(0, value._resolutionX * value._resolutionY);

        public Resolution Resolution => new Resolution(this._resolutionX, this._resolutionY);

        /// <summary>
        /// Fills the whole array, including any elements past width * height.
        /// </summary>
        public void Clear(float value) => Map.MapUtilities.Fill(this._data, value);

        public void Clear() => Map.MapUtilities.ZeroFill(this._data);

        /// <summary>
        /// Pixel centres sit at half-integer positions, so subtracting 0.5 puts the centre of pixel
        /// i at i. At (2.0, 1.5) the shifted point is (1.5, 1.0), so the result is the mean of
        /// pixels (1, 1) and (2, 1).
        /// </summary>
        public float InterpolateBilinear(
          System.Numerics.Vector2 position,
          EdgeBehaviour edgeBehaviour)
        {
            position.X -= 0.5f;
            position.Y -= 0.5f;
            // Floor rounds toward negative infinity. At x = 0.2 the shifted -0.3 gives index -1 with
            // fraction 0.7.
            int x0 = (int) Math.Floor(position.X);
            int y0 = (int) Math.Floor(position.Y);
            int x1 = x0 + 1;
            int y1 = y0 + 1;
            // fx and fy are always in [0, 1) because Floor never rounds up.
            float fx = position.X - (float) x0;
            float fy = position.Y - (float) y0;
            if (edgeBehaviour == EdgeBehaviour.Wrap)
            {
                // Reflects out-of-range indices without repeating the edge sample. An index of -1
                // becomes 1, and an index equal to the width becomes width-2. Each step goes only one
                // reflection deep, so positions further outside still fall outside the array.
                x0 = x0 >= 0 ? (x0 < this._resolutionX ? x0 : this._resolutionX - 2 + this._resolutionX - x0) : -x0;
                x1 = x1 >= 0 ? (x1 < this._resolutionX ? x1 : this._resolutionX - 2 + this._resolutionX - x1) : -x1;
                y0 = y0 >= 0 ? (y0 < this._resolutionY ? y0 : this._resolutionY - 2 + this._resolutionY - y0) : -y0;
                y1 = y1 >= 0 ? (y1 < this._resolutionY ? y1 : this._resolutionY - 2 + this._resolutionY - y1) : -y1;
            }
            else
            {
                // Any behaviour other than Wrap clamps, so corners outside the map repeat the edge
                // pixel. At x = 0.2, both x0 = -1 and x1 = 0 clamp to 0, and the result is column
                // 0's value.
                x0 = Math.Min(Math.Max(x0, 0), this._resolutionX - 1);
                y0 = Math.Min(Math.Max(y0, 0), this._resolutionY - 1);
                x1 = Math.Min(Math.Max(x1, 0), this._resolutionX - 1);
                y1 = Math.Min(Math.Max(y1, 0), this._resolutionY - 1);
            }
            // Blends along x within each of the two rows, then blends the two rows along y. The
            // four weights sum to 1.
            return (this[x0, y0] * (1f - fx) + this[x1, y0] * fx) * (1f - fy) + (this[x0, y1] * (1f - fx) + this[x1, y1] * fx) * fy;
        }

        /// <summary>
        /// Clamp-only form. It clamps the lower corner before adding 1, so the upper corner is at
        /// most the last column or row. Negative fractions are raised to zero.
        /// </summary>
        public float InterpolateBilinear(System.Numerics.Vector2 position)
        {
            position.X -= 0.5f;
            position.Y -= 0.5f;
            // The cast truncates toward zero, unlike Floor. At x = 0.2 the shifted -0.3 gives
            // index 0 and fraction -0.3, which the next lines raise to 0, so the sample is column
            // 0.
            int x1 = (int) position.X;
            int y = (int) position.Y;
            float vx = Math.Max(position.X - (float) x1, 0f);
            float vy = Math.Max(position.Y - (float) y, 0f);
            int x2 = Math.Min(Math.Max(x1, 0), this._resolutionX - 1);
            int y2 = Math.Min(Math.Max(y, 0), this._resolutionY - 1);
            // The upper corner is taken from the clamped lower one, so at the right edge both
            // corners are the last column and the sample is that column's value.
            int nextX = x2 + 1;
            int nextY = y2 + 1;
            int x3 = Math.Min(nextX, this._resolutionX - 1);
            int y1 = Math.Min(nextY, this._resolutionY - 1);
            return (this[x2, y2] * (1f - vx) + this[x3, y2] * vx) * (1f - vy) + (this[x2, y1] * (1f - vx) + this[x3, y1] * vx) * vy;
        }

        /// <summary>
        /// A lock-free add. It reads the element, computes the sum and stores it only if the
        /// element still holds the value read; otherwise another thread has changed it, and the
        /// loop retries with the new value. It returns the value seen just before this thread's
        /// add.
        /// </summary>
        public float AtomicAdd(int x, int y, float value)
        {
            int index = y * this._resolutionX + x;
            float updated;
            float current;
            do
            {
                current = this._data[index];
                updated = current + value;
            }
            while (Interlocked.CompareExchange(ref this._data[index], updated, current) != current);
            return current;
        }

        /// <summary>
        /// Clears _isDisposed, so a newly constructed channel counts as live.
        /// </summary>
        private float[] AllocateData(int value)
        {
            this._isDisposed = false;
            return !Map._useArrayPool ? new float[value] : Map.PooledArrays.Rent(value);
        }

        /// <summary>
        /// Logs a warning and a stack trace for each channel whose resolution differs from the
        /// first, and never throws.
        /// </summary>
        private static void WarnOnResolutionMismatch(params Map.Channel[] maps)
        {
            for (int index = 1; index < maps.Length; ++index)
            {
                if (!maps[index].Resolution.Equals(maps[0].Resolution))
                {
                    Log.Warning("All maps must have the same resolution");
                    Log.Error(StringExtensions.Sanitize(Environment.StackTrace));
                }
            }
        }

        /// <summary>
        /// The result is exactly Resolution.Area long and is independent of the channel afterwards.
        /// </summary>
        public float[] ToArray()
        {
            float[] destination = new float[this.Resolution.Area];
            Map.MapUtilities.CopyArray(this._data, 0, destination, 0, destination.Length);
            return destination;
        }
    }

    /// <summary>
    /// Color access to three arrays held by reference. With a one-channel map all three are the
    /// same array, so a read gives (v, v, v), and after a write the element keeps the B component,
    /// because B is written last.
    /// </summary>
    [Serializable]
    public class RgbView
    {
        private float[] rData;
        private float[] gData;
        private float[] bData;
        private int resolutionX;
        private int resolutionY;

        public RgbView(Resolution resolution, float[] rData, float[] gData, float[] bData)
        {
            this.rData = rData;
            this.gData = gData;
            this.bData = bData;
            this.resolutionX = resolution.X;
            this.resolutionY = resolution.Y;
        }

        public Color this[int x, int y]
        {
            get
            {
                // Uses the same row-major index as the channels, so pixel (x, y) in all three
                // arrays lines up.
                int index = y * this.resolutionX + x;
                return new Color(this.rData[index], this.gData[index], this.bData[index]);
            }
            set
            {
                int index = y * this.resolutionX + x;
                this.rData[index] = value.R;
                this.gData[index] = value.G;
                this.bData[index] = value.B;
            }
        }
    }

    /// <summary>
    /// Counts rents and returns around SharedArrayPool&lt;float&gt;. Rent uses the difference
    /// between the two counts to decide when to force a collection.
    /// </summary>
    private static class PooledArrays
    {
        private static int allocationCount;
        private static int returnCount;

        public static float[] Rent(int length)
        {
            ++Map.PooledArrays.allocationCount;
            // length * 32 / 8 is the array size in bytes, to which 64 is added, and 100000 is
            // divided by the total. For 1000 floats this gives 24; 100 floats give 215, clamped to
            // 200 below; 1024 x 1024 floats give 0, clamped to 2.
            int rawInterval = (int) (100000.0 / (length * 32.0 / 8.0 + 64.0));
            // Clamped to 2 through 200, so a forced collection comes at most once every 2
            // outstanding arrays and at least once every 200.
            int interval = Math.Min(Math.Max(rawInterval, 2), 200);
            // Forces a generation-1 collection once in every interval rents, counted by arrays still
            // outstanding. Large arrays therefore trigger collections far more often than small
            // ones.
            if ((Map.PooledArrays.allocationCount - Map.PooledArrays.returnCount) % interval == interval - 1)
                GC.Collect(1, GCCollectionMode.Forced, true, true);
            // The rent itself always happens; the collection, when due, runs first.
            return SharedArrayPool<float>.Rent(length);
        }

        public static void Return(float[] value)
        {
            SharedArrayPool<float>.Return(value);
            // Counted after the array is handed back, and the count feeds Rent's outstanding
            // total.
            ++Map.PooledArrays.returnCount;
        }
    }

    private static class MapUtilities
    {
        /// <summary>
        /// The largest channel count among the maps, or 0 when none are given; it sizes Generate's
        /// output.
        /// </summary>
        public static int MaxChannelCount(params Map[] maps)
        {
            int channels = 0;
            foreach (Map map in maps)
                channels = Math.Max(channels, map.NumberOfChannels);
            return channels;
        }

        /// <summary>
        /// Returns (min(width, height), width * height / min). Callers use the first value as the
        /// tile count and the second as the tile length. Because the min is one of the two factors,
        /// the division is exact: 1024 x 512 gives 512 tiles of 1024 pixels, each a single row. A
        /// zero width or height makes the division throw.
        /// </summary>
        public static (int dims, int count) ComputeTiling(
          int x,
          int y)
        {
            int x1 = Math.Min(y, x);
            return (x1, x * y / x1);
        }

        public static void CopyArray(
          float[] src,
          int srcStart,
          float[] dst,
          int dstStart,
          int length)
        {
            // Array.Copy throws if either array is shorter than its start plus length.
            Array.Copy((Array) src, srcStart, (Array) dst, dstStart, length);
        }

        public static void ZeroFill(float[] arr)
        {
            // Writes zero bytes over arr.Length * 4 bytes, which reads back as +0.0 in every
            // element. arr[0] serves as the start address, so an empty array throws
            // IndexOutOfRangeException.
            Unsafe.InitBlockUnaligned( ref Unsafe.As<float,
            byte>(ref arr[0]), 0, (uint) (arr.Length * Unsafe.SizeOf<float>()));
        }

        /// <summary>
        /// Stores whole vectors while Count values remain, then finishes element by element. For
        /// length 10 and Count 8, one vector covers elements 0 to 7 and the second loop writes 8
        /// and 9. It fills the whole array, not just a map's area.
        /// </summary>
        public static void Fill(float[] arr, float value)
        {
            System.Numerics.Vector<float> vector = new System.Numerics.Vector<float>(value);
            int count = System.Numerics.Vector<float>.Count;
            int i = 0;
            // The bound arr.Length - Count with <= allows a last vector that ends exactly at the
            // array's end, as at length 16 with Count 8.
            for (int length = arr.Length - count; i <= length; i += count)
            {
                Span<float> destination = arr.AsSpan(i, count);
                vector.CopyTo(destination);
            }
            for (; i < arr.Length; ++i)
                arr[i] = value;
        }
    }
}
