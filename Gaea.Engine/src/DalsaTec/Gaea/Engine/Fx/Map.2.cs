/*
 * A multi-channel 2D grid of DataType values, stored row-major in one array per channel, with the
 * arrays rented through Pool from ArrayPool<DataType>.Shared. Every constructor builds the Channel
 * array and then calls InitUtilitaryRefs, which caches the per-channel arrays and the R/G/B
 * references that the indexers and properties read. Dispose returns each channel's array to the
 * pool and nulls the cached references, so Data and the indexers fail afterwards. Pool also forces
 * a garbage collection after every few outstanding allocations.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// A Gaea HeightField, with a resolution of NxN, with a float representation of the actual height.
/// </summary>
public class Map<DataType> : IDisposable
{
    /// <summary>
    /// Serialises Dispose so that concurrent explicit calls run the cleanup once.
    /// </summary>
    private readonly object _lockObject = new();
    private Channel[] _channels;
    /// <summary>
    /// Cached array of channel 0, used by Data and the two-coordinate indexer.
    /// </summary>
    private DataType[] __firstChannelData;
    private DataType[] __rData;
    private DataType[] __gData;
    private DataType[] __bData;
    /// <summary>
    /// Per-channel arrays, cached so that the three-argument indexer skips the Channel object.
    /// </summary>
    private DataType[][] __channelsData;
    private Channel __rChannel;
    private Channel __gChannel;
    private Channel __bChannel;

    bool _isDisposed = false;
    private int _resolutionX, _resolutionY;
    private _RGB _rgb;

    /// <summary>
    /// Pooled arrays are not cleared on rent, so a new map may hold leftover values until Clear is
    /// called. Zero channels makes InitUtilitaryRefs throw.
    /// </summary>
    public Map(Resolution resolution, int numberOfChannels = 1)
    {
        _resolutionX = resolution.X;
        _resolutionY = resolution.Y;
        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < numberOfChannels; i++)
        {
            _channels[i] = new Channel(this.Resolution);
        }

        InitUtilitaryRefs();
    }

    /// <summary>
    /// Concatenates deep copies of every channel of every map in argument order, so maps with 1 and
    /// 3 channels give a 4-channel map. Resolution comes from maps[0], and an empty argument list
    /// throws.
    /// </summary>
    public Map(params Map<DataType>[] maps)
    {
        _resolutionX = maps[0].Resolution.X;
        _resolutionY = maps[0].Resolution.Y;
        int numberOfChannels = 0;
        for (int i = 0; i < maps.Length; i++)
        {
            numberOfChannels += maps[i].NumberOfChannels;
        }

        _channels = new Channel[numberOfChannels];
        int channel = 0;
        for (int mapIndex = 0; mapIndex < maps.Length; mapIndex++)
        {
            // Throws when this map's resolution differs from the first map's.
            CheckResolutionEquality(this, maps[mapIndex]);
            for (int i = 0; i < maps[mapIndex].NumberOfChannels; i++)
            {
                _channels[channel++] = new Channel(maps[mapIndex][i]);
            }
        }

        InitUtilitaryRefs();
    }

    /// <summary>
    /// A test constructor to allow us to copy over image data from EXR and TIFF files without adding a package dependency
    /// for those formats to the engine. The more package dependencies you have, the slower your CPU-bound tests are
    /// going to be, especially in a clean environment.
    /// </summary>
    /// <exception cref="Exception"></exception>
    public Map(Resolution resolution, params DataType[][] maps)
    {
        // Each raw array must hold exactly X × Y values; its contents are copied into pooled
        // arrays, not referenced.
        _resolutionX = resolution.X;
        _resolutionY = resolution.Y;
        int numberOfChannels = maps.Length;

        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < maps.Length; i++)
        {
            if (maps[i].Length != _resolutionX * _resolutionY)
            {
                throw new Exception("Channel resolution is not the same as base map resolution");
            }

            _channels[i] = new Channel(resolution, maps[i]);
        }

        InitUtilitaryRefs();
    }

    /// <summary>
    /// The finalizer path skips channel disposal; each Channel's own finalizer returns its array.
    /// </summary>
    ~Map()
    {
        Dispose(false);
    }
    /// <summary>
    /// Channel 0's array, which can be longer than X × Y because rented arrays may round up.
    /// </summary>
    public DataType[] Data => __firstChannelData;

    protected virtual void Dispose(bool disposing)
    {
        lock (_lockObject)
        {
            if (!_isDisposed)
            {
                // Only an explicit Dispose touches the channels; a finalizer run just sets the
                // flag.
                if (disposing)
                {
                    for (int i = 0; i < _channels.Length; i++)
                    {
                        _channels[i]?.Dispose();
                    }

                    {
                        // These are nulled so that Data, the indexers and R/G/B fail after
                        // disposal instead of reaching arrays that are back in the pool.
                        __channelsData = null;
                        __firstChannelData =
                            null;
                        __rData =
                            null;
                        __gData =
                            null;
                        __bData =
                            null;
                        __rChannel =
                            null;
                        __gChannel =
                            null;
                        __bChannel =
                            null;
                        _rgb = null;
                    }
                }
                _isDisposed = true;
            }
        }
    }

    /// <summary>
    /// Deep-copies each channel. Resolution is taken from channels[0], and each channel is checked
    /// against it after its copy is made.
    /// </summary>
    public Map(params Channel[] channels)
    {
        _resolutionX = channels[0].Resolution.X;
        _resolutionY = channels[0].Resolution.Y;
        int numberOfChannels = channels.Length;
        _channels = new Channel[numberOfChannels];
        for (int i = 0; i < channels.Length; i++)
        {
            _channels[i] = new Channel(channels[i]);
            if (!channels[i].Resolution.Equals(channels[0].Resolution))
            {
                throw new Exception("Channel resolution is not the same as base map resolution");
            }
        }

        InitUtilitaryRefs();
    }

    /// <summary>
    /// Deep copy through the params Map constructor: same channels and resolution, in new pooled
    /// arrays.
    /// </summary>
    public Map<DataType> Copy()
    {
        return new Map<DataType>(this);
    }

    /// <summary>
    /// Must run after _channels is filled; every constructor calls it last.
    /// </summary>
    private void InitUtilitaryRefs()
    {
        __channelsData = new DataType[NumberOfChannels][];
        for (int i = 0; i < NumberOfChannels; i++)
            __channelsData[i] = _channels[i].Data;
        
        __firstChannelData = _channels[0].Data;
        __rData = _channels[0].Data;
        // G and B fall back to the last channel when there are fewer channels. With one channel R,
        // G and B all share channel 0; with two, B uses channel 1.
        __gData = _channels[Math.Min(1, NumberOfChannels - 1)].Data;
        __bData = _channels[Math.Min(2, NumberOfChannels - 1)].Data;

        __rChannel = _channels[0];
        __gChannel = _channels[Math.Min(1, NumberOfChannels - 1)];
        __bChannel = _channels[Math.Min(2, NumberOfChannels - 1)];

        // _RGB shares these arrays rather than copying them.
        _rgb = new _RGB(this.Resolution, __rData, __gData, __bData);
    }

    /// <summary>
    /// Reads channel 0 in row-major order: on a 512-wide map, (3, 2) is index 2 × 512 + 3 = 1027. x
    /// is not checked against the width, so x ≥ width lands in the next row.
    /// </summary>
    public DataType this[int x, int y]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => __firstChannelData[y * _resolutionX + x];
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => __firstChannelData[y * _resolutionX + x] = value;
    }

    /// <summary>
    /// Same row-major layout for any channel; channel must be below NumberOfChannels.
    /// </summary>
    public DataType this[int channel, int x, int y]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => __channelsData[channel][y * _resolutionX + x];
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => __channelsData[channel][y * _resolutionX + x] = value;
    }

    public Channel this[int channel]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _channels[channel];
    }

    public int NumberOfChannels => _channels.Length;

    public Channel R => __rChannel;
    public Channel G => __gChannel;
    public Channel B => __bChannel;
    
    /// <summary>
    /// Value i clears channel i, and when values run out the last one repeats, so {a, b} on four
    /// channels gives a, b, b, b. Extra values are ignored, and an empty list throws.
    /// </summary>
    public void Clear(params DataType[] values)
    {
        int valueIndex = 0;
        for (int i = 0; i < _channels.Length; i++)
        {
            _channels[i].Clear(values[valueIndex]);
            valueIndex = Math.Min(valueIndex+1, values.Length - 1);
        }
    }

    /// <summary>
    /// Resets every element of every channel, including pool slack, to default(DataType).
    /// </summary>
    public void Clear()
    {
        Channel[] channels = _channels;
        for (int i = 0; i < channels.Length; i++)
            channels[i].Clear();
    }

    #region Derived Class Convenience
    /// <summary>
    /// Built on each call from the stored width and height.
    /// </summary>
    public Resolution Resolution => new Resolution(_resolutionX, _resolutionY);
    #endregion

    #region Helper Methods

    /// <summary>
    /// Compares with Resolution.Equals and throws on any mismatch.
    /// </summary>
    private static void CheckResolutionEquality(Map<DataType> map0, Map<DataType> map1)
    {
        if (!map0.Resolution.Equals(map1.Resolution))
        {
            throw new Exception("Final map's resolution is different from certain input");
        }
    }
    #endregion

    public _RGB RGB => _rgb;

    public void Dispose()
    {
        // Dispose managed resources.
        Dispose(true);
        // Suppress finalization.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// One channel: a row-major array of width × height values, rented from Pool unless
    /// _useArrayPool is false.
    /// </summary>
    public class Channel
    {
        #region Private Members

        private DataType[] _data;

        private int _resolutionX, _resolutionY;
        /// <summary>
        /// Static per closed generic type, so it applies to every channel of that DataType. When
        /// false, arrays are exact-size and are not returned to the pool.
        /// </summary>
        private static bool _useArrayPool = true;
        #endregion

        public Channel(Resolution resolution)
        {
            _resolutionX = resolution.X;
            _resolutionY = resolution.Y;
            _data = allocateArray(_resolutionX * _resolutionY);
        }

        /// <summary>
        /// Copies _data.Length elements, the length of the freshly rented array, so the source
        /// array must be at least that long.
        /// </summary>
        public Channel(Channel other)
        {
            _resolutionX = other._resolutionX;
            _resolutionY = other._resolutionY;
            _data = allocateArray(_resolutionX * _resolutionY);
            Utils.CopyArray(other._data, 0, _data, 0, _data.Length);
        }

        /// <summary>
        /// Copies exactly X × Y values; a shorter data array makes Array.Copy throw.
        /// </summary>
        public Channel(Resolution resolution, DataType[] data)
        {
            this._resolutionX = resolution.X;
            this._resolutionY = resolution.Y;
            this._data = allocateArray(_resolutionX * _resolutionY);
            Utils.CopyArray(data, 0, _data, 0, _resolutionX * _resolutionY);
        }

        /// <summary>
        /// Returns the array if Dispose was never called. Dispose does not suppress finalization,
        /// so the _disposed flag turns this later call into a no-op.
        /// </summary>
        ~Channel()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Returning the same array twice would hand it to two renters; this flag stops that.
            if (!_disposed)
            {
                if (_useArrayPool)
                {
                    Pool.Return(_data);
                }

                _disposed = true;
                _data = null;
            }
        }

        #region Class Indexing & Operations
        /// <summary>
        /// Row-major like the map's indexer: index y × width + x.
        /// </summary>
        public DataType this[int x, int y]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _data[y * _resolutionX + x];
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _data[y * _resolutionX + x] = value;
        }
        #endregion

        public DataType[] Data => _data;

        #region Derived Class Convenience
        public Resolution Resolution => new Resolution(_resolutionX, _resolutionY);
        #endregion

        #region Helpers

        /// <summary>
        /// Both Clear overloads cover the whole array, including slack beyond width × height.
        /// </summary>
        public void Clear(DataType value)
            => Utils.ClearArray(_data, value);
        public void Clear()
            => Utils.ClearArray(_data);

        /// <summary>
        /// Resets _disposed so that Dispose returns the new array exactly once.
        /// </summary>
        private DataType[] allocateArray(int length)
        {
            _disposed = false;
            if (_useArrayPool)
            {
                return Pool.Allocate(length);
            }
            else
            {
                return new DataType[length];
            }
        }
        #endregion

        private bool _disposed = false;
    }

    #region Vector

    /// <summary>
    /// Holds the owning map's R, G and B arrays by reference, together with its resolution.
    /// </summary>
    public class _RGB
    {
        public _RGB(Resolution resolution, DataType[] rData, DataType[] gData, DataType[] bData)
        {
            this.rData = rData;
            this.gData = gData;
            this.bData = bData;
            resolutionX = resolution.X;
            resolutionY = resolution.Y;
        }

        private readonly DataType[] rData, gData, bData;
        private readonly int resolutionX, resolutionY;

    }

    #endregion

    #region Utility
    /// <summary>
    /// Counts rents and returns per DataType, and forces collections as outstanding arrays pile up.
    /// </summary>
    static class Pool
    {
        /// <summary>
        /// Outstanding arrays are allocated minus returned.
        /// </summary>
        private static int
            allocated,
            returned;

        static Pool()
        {
        }

        public static DataType[] Allocate(int minimumLength)
        {
            allocated += 1;
            // The interval shrinks as arrays grow. Length 1 gives 1024 / (0.512 + 25) ≈ 40, and
            // length 1,048,576 gives 1024 / 536,896, which truncates to 0 and is raised to 2.
            // Because 100 / 4 is integer 25, non-negative lengths give 2 to 40.
            int gcInterval = Math.Min(Math.Max((int)(1024 / ((double)minimumLength * 4096 / 8000 + 100 / 4)), 2), 100);
            // With interval 2 a collection runs when the outstanding count, including this rent,
            // is 1, 3, 5 and so on.
            if ((allocated - returned) % gcInterval == gcInterval - 1)
            {
                // A forced, blocking, compacting generation-1 collection, run before the rent.
                GC.Collect(1, GCCollectionMode.Forced, true, true);
            }

            // Rent may return a longer array than requested, and its contents are not cleared.
            return ArrayPool<DataType>.Shared.Rent(minimumLength);
        }

        /// <summary>
        /// The array must come from Allocate; counting it in returned lowers the outstanding total.
        /// </summary>
        public static void Return(DataType[] array)
        {
            ArrayPool<DataType>.Shared.Return(array);
            returned += 1;
        }
    }
    static class Utils
    {
        #region Method Duplication
        /// <summary>
        /// Array.Copy checks element types at runtime, so T must accept DataType values.
        /// </summary>
        public static void CopyArray<T>(DataType[] src, int srcOffset, T[] dst, int dstOffset, int length)
        {
            Array.Copy(src, srcOffset, dst, dstOffset, length);
        }

        public static void ClearArray(DataType[] array)
            => Array.Clear(array, 0, array.Length);

        public static void ClearArray(DataType[] array, DataType value)
            => Array.Fill(array, value);

        #endregion
    }
    #endregion
}
