/*
 * Holds a grid of floats split into channels, one pooled array per channel in row-major order, and
 * runs SIMD lambdas over it in parallel. Every constructor builds or copies Channel objects and
 * then calls InitUtilitaryRefs, which caches the channel arrays and the R, G and B aliases used by
 * the indexers, Data and the RGB view. The arithmetic operators forward to static helpers that
 * call Generate. Generate allocates a result map with the largest input channel count and fills it
 * through one of the Process overloads. The Process overloads split the grid into disjoint spans,
 * feed Vector<float> blocks to the lambda, send the short tail through a zero-padded scratch
 * vector and write the results back. Channel arrays are rented from and returned to the shared
 * ArrayPool through Pool, which also calls the garbage collector on a count-based schedule.
 */
#nullable enable
using Serilog;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DalsaTec.Gaea.Engine.Fx
{
    /// <summary>
    /// Performs calculations on a grid of data
    /// </summary>
    [Serializable]
    public class Map : IDisposable
    {
        // Used to allocate new channels
        static readonly bool _useArrayPool = true;

        // Info
        public MapInfo Info = new MapInfo();

        // Save array as a list
        private Channel[] _channels;

        // Utilitary references to avoid indirection
        private float[] __firstChannelData;
        /// <summary>
        /// The R, G and B arrays are the first three channel arrays, with G and B falling back to
        /// the last channel when the map has fewer. Only InitUtilitaryRefs sets them, and Dispose
        /// sets them to null.
        /// </summary>
        private float[] __rData;
        private float[] __gData;
        private float[] __bData;
        /// <summary>
        /// Holds each channel's Data array in channel order, so the three-argument indexer goes
        /// straight to the array instead of reading it through the Channel object each time.
        /// </summary>
        private float[][] __channelsData;
        private Channel __rChannel;
        private Channel __gChannel;
        private Channel __bChannel;
        /// <summary>
        /// Makes Dispose(bool) do its work only once; any later call, including one from the
        /// finalizer, returns at once.
        /// </summary>
        private bool _isDisposed = false;
        /// <summary>
        /// Width and height in pixels; every flat index in this class is y * _resolutionX + x.
        /// </summary>
        private int _resolutionX;
        private int _resolutionY;
        /// <summary>
        /// A view over the R, G and B arrays. It is rebuilt by InitUtilitaryRefs and set to null by
        /// Dispose, so the RGB property returns null afterwards.
        /// </summary>
        private _RGB _rgb;

        // Per-lane column offsets 0, 1, ..., Count - 1
        private static readonly Vector<float> _laneOffsets = Vector<float>.Indices;

        #region Constructor

        /// <summary>
        /// Create map with empty data arrays
        /// </summary>
        /// <param name="resolution"></param>
        public Map(Resolution resolution, int numberOfChannels = 1)
        {
            // Each channel rents its own array through Pool. At least one channel is needed:
            // InitUtilitaryRefs reads _channels[0], so numberOfChannels 0 throws
            // IndexOutOfRangeException there.
            _resolutionX = resolution.X;
            _resolutionY = resolution.Y;

            _channels = new Channel[numberOfChannels];
            for (var i = 0; i < numberOfChannels; i++)
            {
                // this.Resolution is built from the two fields set above, so those assignments
                // have to come first.
                _channels[i] = new Channel(this.Resolution);
            }

            InitUtilitaryRefs();
        }

        /// <summary>
        /// Copy contructor
        /// </summary>
        /// <param name="maps"></param>
        public Map(params Map[] maps)
        {
            // The size comes from the first map, so maps must not be empty; an empty array throws
            // IndexOutOfRangeException here.
            _resolutionX = maps[0].Resolution.X;
            _resolutionY = maps[0].Resolution.Y;

            // Get channels
            var numChannels = 0;
            // The first pass counts channels so that the array is sized once. An RGB map followed
            // by a one-channel map gives four channels, in argument order.
            for (int i = 0; i < maps.Length; i++)
            {
                numChannels += maps[i].NumberOfChannels;
            }

            _channels = new Channel[numChannels];
            var cIndex = 0;
            for (int i = 0; i < maps.Length; i++)
            {
                // Compares this map, which already has maps[0]'s size, with maps[i]. A mismatch is
                // only logged, and the copy goes on with each source channel's own size.
                CheckResolutionEquality(this, maps[i]);
                for (int c = 0; c < maps[i].NumberOfChannels; c++)
                {
                    // Each channel is deep-copied into a new pooled array, so later writes to the
                    // source maps do not show up in this one.
                    _channels[cIndex++] = new Channel(maps[i][c]);
                }
            }

            // Special info
            this.Info.RenderIntent = maps[0].Info.RenderIntent;

            InitUtilitaryRefs();
        }

        public Map(Resolution resolution, params float[][] dataArrays)
        {
            _resolutionX = resolution.X;
            _resolutionY = resolution.Y;

            // One channel per data array. The length check below only logs. The Channel
            // constructor then copies exactly resolution.Area values, so a longer array has its
            // excess ignored and a shorter one makes Array.Copy throw.
            var channelsAmount = dataArrays.Length;
            _channels = new Channel[channelsAmount];

            for (int i = 0; i < dataArrays.Length; i++)
            {
                if (dataArrays[i].Length != _resolutionX * _resolutionY)
                {
                    Log.Warning($"Expected length {_resolutionX * _resolutionY}, but got {dataArrays[i].Length}");
                    Log.Error(Environment.StackTrace);
                }
                _channels[i] = new Channel(resolution, dataArrays[i]);
            }

            InitUtilitaryRefs();
        }

        ~Map()
        {
            // The finalizer leaves channel arrays to the channels' own finalizers, since a
            // channel may still be referenced elsewhere.
            Dispose(false);
        }


        public void Dispose()
        {
            // Dispose passes true so the channels are disposed now; the finalizer passes false.
            Dispose(true);
            // Stops ~Map from running later. If it did run, it would do nothing, because
            // _isDisposed is already set.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body once per instance. With disposing true, each channel returns its array to
        /// the pool. On either path the cached references become null, which makes IsDisposed true
        /// and leaves Data, the indexers and RGB returning or dereferencing null. The _channels
        /// array itself keeps its Channel objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    for (var i = 0; i < _channels.Length; i++)
                    {
                        // A caller that took a Channel from this[int] sees that channel's Data
                        // become null after this call.
                        _channels[i]?.Dispose();
                    }
                }

                __channelsData = null!;
                __firstChannelData = null!;
                __rData = null!;
                __gData = null!;
                __bData = null!;
                __rChannel = null!;
                __gChannel = null!;
                __bChannel = null!;
                _rgb = null!;

                _isDisposed = true;
            }
        }

        /// <summary>
        /// Copies each given channel into a new pooled array, so the caller keeps ownership of the
        /// originals. The resolution check runs after the copy and only logs. An empty channels
        /// array throws IndexOutOfRangeException at channels[0].
        /// </summary>
        public Map(params Channel[] channels)
        {
            _resolutionX = channels[0].Resolution.X;
            _resolutionY = channels[0].Resolution.Y;

            var channelsAmount = channels.Length;
            _channels = new Channel[channelsAmount];
            for (int i = 0; i < channelsAmount; i++)
            {
                _channels[i] = new Channel(channels[i]);
            }

            ChannelCheckResolutionEquality(channels);
            InitUtilitaryRefs();
        }

        /// <summary>
        /// Copy function.
        /// Expensive, but will avoid mistakes when methods doesn't expect the map to be mutated on the basis on its transformed version.
        /// Better be safe than sorry and measure performance later.
        /// </summary>
        public Map Copy()
        {
            // Goes through the params Map[] constructor with a single map. Every channel is
            // deep-copied and RenderIntent is carried over; other Info members are whatever new
            // MapInfo() gives them.
            return new Map(this);
        }
        
        /// <summary>
        /// Must run at the end of every constructor, after _channels is filled, because the
        /// indexers, Data, R, G, B and RGB read only these cached references.
        /// </summary>
        private void InitUtilitaryRefs()
        {
            __channelsData = new float[this.NumberOfChannels][];
            for (int i = 0; i < NumberOfChannels; i++)
            {
                __channelsData[i] = _channels[i].Data;
            }

            __firstChannelData = _channels[0].Data;
            __rData = _channels[0].Data;
            // Math.Min clamps to the last channel. With one channel, R, G and B all alias channel
            // 0; with two channels, B aliases channel 1.
            __gData = _channels[Math.Min(1, NumberOfChannels - 1)].Data;
            __bData = _channels[Math.Min(2, NumberOfChannels - 1)].Data;

            __rChannel = _channels[0];
            __gChannel = _channels[Math.Min(1, NumberOfChannels - 1)];
            __bChannel = _channels[Math.Min(2, NumberOfChannels - 1)];

            // _RGB keeps these same arrays rather than copies, so writes through RGB land in the
            // channels. On a one-channel map, a colour write stores R, then G, then B into one
            // array, so B is the value that stays.
            _rgb = new _RGB(this.Resolution, __rData, __gData, __bData);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// First channel indexer
        /// </summary>
        /// <param name="x"></param> 
        /// <param name="y"></param> 
        /// <returns></returns>
        public float this[int x, int y]
        {
            // Row-major lookup on channel 0: at width 512, (3, 2) reads index 2 * 512 + 3 = 1027.
            // Only the array bound is checked, not x and y on their own, and the pooled array can
            // be longer than the grid.
            get => __firstChannelData[y * _resolutionX + x];
            set => __firstChannelData[y * _resolutionX + x] = value;
        }

        /// <summary>
        /// Channel indexer
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="x"></param> 
        /// <param name="y"></param> 
        /// <returns></returns>
        public Single this[int channel, int x, int y]
        {
            // Same layout on any channel. The channel argument selects a cached array, so an
            // out-of-range channel throws IndexOutOfRangeException.
            get => __channelsData[channel][y * _resolutionX + x];
            set => __channelsData[channel][y * _resolutionX + x] = value;
        }

        /// <summary>
        /// Interpolates the value at a given (x,y) using a bilinear interpolation with percentage-based sampling
        /// </summary>
        /// <param name="position">X,Y position in space (0.0f is leftmost column)</param>
        /// <param name="edgeBehaviour">how samples outside the grid are handled</param>
        /// <returns></returns>
        public float InterpolateBilinear(Vector2 position, EdgeBehaviour edgeBehaviour)
        {
            // Both InterpolateBilinear overloads and AtomicAdd act only on channel 0, the R
            // channel.
            return __rChannel.InterpolateBilinear(position, edgeBehaviour);
        }

        public float AtomicAdd(int x, int y, float value)
        {
            // Returns the value the cell held before the add, as Channel.AtomicAdd does.
            return __rChannel.AtomicAdd(x, y, value);
        }

        /// <summary>
        /// Interpolates the value at a given (x,y) using a bilinear interpolation with percentage-based sampling
        /// </summary>
        /// <param name="position">X,Y position in space (0.0f is leftmost column)</param>
        /// <returns></returns>
        public float InterpolateBilinear(Vector2 position)
        {
            return __rChannel.InterpolateBilinear(position);
        }

        /// <summary>
        /// This is channel 0's live array, not a copy, and it can be longer than Resolution.Area
        /// because pooled arrays may be oversized. ToArray returns an exact-length copy.
        /// </summary>
        public float[] Data => __firstChannelData;
        
        /// <summary>
        /// Get data array from the map
        /// </summary>
        public float[] ToArray()
        {
            return __rChannel.ToArray();
        }

        /// <summary>
        /// Builds pixel-major output with a pixel's channels next to each other: pixel p, channel c
        /// goes to p * channelsAmount + c. With 3 channels, pixel 10's third channel lands at index
        /// 32.
        /// </summary>
        public float[] ToInterleavedArray()
        {
            var channelsAmount = _channels.Length;
            var array = new float[Resolution.Area * channelsAmount];

            // chunks is the smaller side and chunkLength the larger, so together they cover
            // exactly the pixel count: 1024 x 512 gives 512 chunks of 1024.
            Utils.CalculateChunks(_resolutionX, _resolutionY, out var chunks, out var chunkLength);

            for (int c = 0; c < channelsAmount; c++)
            {
                // Channels are handled one after another, each split across Parallel.For. The
                // chunks write disjoint indices, so no locking is needed.
                Parallel.For(0, chunks, chunk =>
                {
                    var chunkStart = chunk * chunkLength;
                    var end = (chunk + 1) * chunkLength;

                    for (int x = chunkStart; x < end; x++)
                    {
                        array[x * channelsAmount + c] = _channels[c].Data[x];
                    }
                });
            }

            return array;
        }

        /// <summary>
        /// Inverse of ToInterleavedArray, with three channels by default. A length mismatch is only
        /// logged. A too-short array then throws inside Parallel.For, which surfaces as an
        /// AggregateException, and extra trailing values are ignored.
        /// </summary>
        public static Map FromInterleavedArray(float[] array, Resolution resolution, int numberOfChannels = 3)
        {
            if (resolution.X * resolution.Y * numberOfChannels != array.Length)
            {
                Log.Warning("Wrong length");
                Log.Error(Environment.StackTrace);
            }

            Utils.CalculateChunks(resolution.X, resolution.Y, out var chunks, out var chunkLength);

            // The new channels are rented, then every grid element of each one is overwritten by
            // the loop below.
            var map = new Map(resolution, numberOfChannels);

            for (int c = 0; c < numberOfChannels; c++)
            {
                Parallel.For(0, chunks, chunk =>
                {
                    var chunkStart = chunk * chunkLength;
                    var end = (chunk + 1) * chunkLength;

                    for (int x = chunkStart; x < end; x++)
                    {
                        map._channels[c].Data[x] = array[x * numberOfChannels + c];
                    }
                });
            }

            return map;
        }

        public Channel this[int channel]
        {
            get => _channels[channel];
        }

        public int NumberOfChannels
        {
            get => _channels.Length;
        }
        /// <summary>
        /// R, G and B return the Channel objects cached by InitUtilitaryRefs, with the same
        /// fallback to the last channel.
        /// </summary>
        public Channel R { get => __rChannel; }
        public Channel G { get => __gChannel; }
        public Channel B { get => __bChannel; }

        /// <summary>
        /// Values are matched to channels in order and the last value repeats: three channels
        /// cleared with (0.1, 0.5) get 0.1, 0.5 and 0.5. An empty values array throws
        /// IndexOutOfRangeException at values[0].
        /// </summary>
        public void Clear(params float[] values)
        {
            var vChannel = 0;
            for (var i = 0; i < _channels.Length; i++)
            {
                var channelValue = values[vChannel];
                _channels[i].Clear(channelValue);
                vChannel = Math.Min(vChannel + 1, values.Length - 1);
            }
        }

        /// <summary>
        /// Clear array with zeroes
        /// </summary>
        public void Clear()
        {
            // Zeroes every element of each channel's backing array, including any pooled length
            // beyond the grid.
            foreach (var channel in _channels)
            {
                channel.Clear();
            }
        }

        public Resolution Resolution => new Resolution(_resolutionX, _resolutionY);

        /// <summary>
        /// Checks if array is null
        /// </summary>
        public bool IsDisposed => __firstChannelData == null;
        #endregion

        #region Arithmetic operators

        public static Map operator +(Map map)
        {
            // Returns the same instance, not a copy, so changing the result also changes the
            // operand.
            return map;
        }

        public static Map operator -(Map map)
        {
            return Negate(map);
        }

        public static Map operator +(Map mapA, Map mapB)
        {
            // Each binary operator returns a new map built through Generate and leaves its
            // operands unchanged.
            return Add(mapA, mapB);
        }

        public static Map operator +(Map map, float scalar)
        {
            return Add(map, scalar);
        }

        public static Map operator +(float scalar, Map map)
        {
            return Add(map, scalar);
        }

        public static Map operator *(Map mapA, Map mapB)
        {
            return Multiply(mapA, mapB);
        }

        public static Map operator *(Map map, float scalar)
        {
            return Multiply(map, scalar);
        }

        public static Map operator *(float scalar, Map map)
        {
            return Multiply(map, scalar);
        }

        public static Map operator -(Map mapA, Map mapB)
        {
            return Subtract(mapA, mapB);
        }

        public static Map operator -(Map map, float scalar)
        {
            // map - scalar reuses Add with the negated scalar. scalar - map needs its own helper
            // because subtraction does not commute.
            return Add(map, -scalar);
        }

        public static Map operator -(float scalar, Map map)
        {
            return Subtract(scalar, map);
        }

        public static Map operator /(Map mapA, Map mapB)
        {
            return Divide(mapA, mapB);
        }

        public static Map operator /(Map map, float scalar)
        {
            return Divide(map, scalar);
        }

        public static Map operator /(float scalar, Map map)
        {
            return Divide(scalar, map);
        }

        public Map Add(Map map)
        {
            // Still returns a new map; this map is not changed.
            return Add(this, map);
        }

        #endregion

        #region Static Methods 
        public static Map Add(Map mapA, Map mapB)
        {
            // The result has the larger channel count of the two inputs, so a one-channel mapB is
            // added to every channel of a three-channel mapA.
            return Generate(mapA, mapB, (a, b) => a + b);
        }

        public static Map Add(Map map, float scalar)
        {
            // new Vector<float>(scalar) repeats the scalar in every lane.
            return Generate(map, a => a + new Vector<float>(scalar));
        }

        public static Map Subtract(Map mapA, Map mapB)
        {
            return Generate(mapA, mapB, (a, b) => a - b);
        }

        public static Map Subtract(float scalar, Map map)
        {
            return Generate(map, a => new Vector<float>(scalar) - a);
        }

        public static Map Multiply(Map map, float scalar)
        {
            return Generate(map, a => a * scalar);
        }

        public static Map Multiply(Map mapA, Map mapB)
        {
            return Generate(mapA, mapB, (a, b) => a * b);
        }

        public static Map Divide(Map mapA, Map mapB)
        {
            // Lanes where the divisor is exactly zero are replaced by 1e-9 before dividing. So 2 /
            // 0 gives 2e9 rather than infinity, and 0 / 0 gives 0 rather than NaN.
            var epsilon = new Vector<float>(1e-9f);
            return Generate(mapA, mapB, (a, b) =>
            {
                b = Vector.ConditionalSelect(Vector.Equals(b, Vector<float>.Zero), epsilon, b);
                return a / b;
            });
        }

        public static Map Divide(float scalar, Map map)
        {
            var epsilon = new Vector<float>(1e-9f);
            return Generate(map, (a) =>
            {
                // Same zero replacement, applied to the map's values as divisors: 1 / 0 gives 1e9.
                a = Vector.ConditionalSelect(Vector.Equals(a, Vector<float>.Zero), epsilon, a);
                return new Vector<float>(scalar) / a;
            });
        }

        public static Map Divide(Map map, float scalar)
        {
            // A zero scalar becomes 1e-9, and the division becomes a multiply by the reciprocal.
            // So map / 0 scales every value by about 1e9, and results can round slightly
            // differently from a true division.
            var epsilon = 1e-9f;
            if (scalar == 0) scalar = epsilon;
            return Multiply(map, 1.0f / scalar);
        }

        public static Map Negate(Map map)
        {
            return Generate(map, a => -1 * a);
        }

        /// <summary>
        /// Compares every map with the first and logs an error with the stack trace for each
        /// mismatch. It never throws, so the caller goes on with mismatched sizes.
        /// </summary>
        private static void CheckResolutionEquality(params Map[] maps)
        {
            for (var i = 1; i < maps.Length; i++)
            {
                if (!maps[i].Resolution.Equals(maps[0].Resolution))
                {
                    Log.Error("Operator operations cannot be made with maps with different resolutions.");
                    Log.Error(Environment.StackTrace);
                }
            }
        }

        /// <summary>
        /// Channel counterpart of the check above; it also only logs.
        /// </summary>
        private static void ChannelCheckResolutionEquality(params Channel[] channels)
        {
            for (var i = 1; i < channels.Length; i++)
            {
                if (!channels[i].Resolution.Equals(channels[0].Resolution))
                {
                    Log.Error("Operator operations cannot be made with maps with different resolutions.");
                    Log.Error(Environment.StackTrace);
                }
            }
        }


        #endregion Static Methods

        #region Functionalfx
        /// <summary>
        /// Returns the view built in InitUtilitaryRefs, or null once the map is disposed.
        /// </summary>
        public _RGB RGB
        {
            get => _rgb;
        }

        /// <summary>
        /// Process the map with a simple operation
        /// </summary>
        /// <param name="function">Function to be applied (e.g.: (x) => x + 0.5f)</param>
        public void Process(Func<Vector<float>> function)
        {
            // Fills every channel from a generator that takes no input. The generator is called
            // once per full block and once more for each tail, from many threads at once. Chunks
            // come from CalculateChunks and need not be rows, which is why this overload offers no
            // coordinates.
            var channels = NumberOfChannels;
            Utils.CalculateChunks(_resolutionX, _resolutionY, out var chunks, out var chunkLength);
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                for (var c = 0; c < channels; c++)
                {
                    var channel = _channels[c];
                    // Each chunk is its own slice of chunkLength elements starting at chunk *
                    // chunkLength, so parallel iterations never write the same element.
                    var channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    // With chunkLength 1000 and Count 8 there are 125 full blocks and no tail;
                    // with 1001 there are 125 blocks and a one-element tail.
                    var remainder = channelSpan.Length % vectorSize;

                    for (var i = 0; i < channelSpan.Length - remainder; i += vectorSize)
                    {
                        var target = channelSpan.Slice(i, vectorSize);
                        // CopyTo writes exactly vectorSize floats, and the loop bound ensures the
                        // slice has room for them.
                        function().CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelSpan.Length - remainder;
                        var target = channelSpan.Slice(offset, remainder);
                        var vector = function();
                        for (var i = 0; i < remainder; i++)
                        {
                            // Only the first remainder lanes of the generated vector are kept; the
                            // rest are discarded.
                            target[i] = vector[i];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Process the map with a simple operation
        /// </summary>
        /// <param name="function">Function to be applied (e.g.: (x) => x + 0.5f)</param>
        public void Process(Func<ProcessContext, Vector<float>> function)
        {
            // Splits by rows instead of CalculateChunks, with one Parallel.For iteration per row.
            // That makes context.Y the row and context.X each lane's column. The generator also
            // gets the channel index, both as a vector and as a plain int.
            var channels = NumberOfChannels;
            int chunks = _resolutionY;
            int chunkLength = _resolutionX;
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                // ProcessContext is a struct created per row and passed by value, so each call
                // gets its own copy and threads share no context state.
                ProcessContext context = new ProcessContext();
                context.Y = new Vector<float>(chunk);

                for (var c = 0; c < channels; c++)
                {
                    context.Channel = new Vector<float>(c);
                    context.sChannel = c;

                    var channel = _channels[c];
                    var channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelSpan.Length % vectorSize;

                    for (var i = 0; i < channelSpan.Length - remainder; i += vectorSize)
                    {
                        // Each lane gets its own column: the block start plus the lane index.
                        // For Count 8 and j 16, lanes 16 to 23 see X = 16 to 23.
                        context.X = new Vector<float>(i) + _laneOffsets;
                        var target = channelSpan.Slice(i, vectorSize);
                        function(context).CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelSpan.Length - remainder;
                        var target = channelSpan.Slice(offset, remainder);
                        // The tail block also reports a per-lane X, starting at the column where
                        // the tail starts.
                        context.X = new Vector<float>(offset) + _laneOffsets;
                        // Lanes past remainder get columns beyond the row's last pixel. At width
                        // 1001 with Count 8, the tail covers columns 1000 to 1007 and only lane 0
                        // is written.
                        var vector = function(context);
                        for (var i = 0; i < remainder; i++)
                        {
                            target[i] = vector[i];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply a function to each pixel (without  argument)
        /// </summary>
        /// <param name="function">(x,y) => System.Numerics.Vector<float> e.g.: Map.Process(() => 0.1f)</param>
        public static Map Generate(Resolution resolution, int numberOfChannels, Func<Vector<float>> function)
        {
            // Process overwrites every grid element of the freshly rented channels, so pooled
            // contents left over from earlier use do not reach the result within the grid area.
            var map = new Map(resolution, numberOfChannels);
            map.Process(function);
            return map;
        }

        /// <summary>
        /// Apply a function to each pixel 
        /// </summary>
        /// <param name="function">(x,y) => System.Numerics.Vector<float> e.g.: Map.Process((x, y) => y * 0.1f)</param>
        public static Map Generate(Resolution resolution, int numberOfChannels, Func<ProcessContext, Vector<float>> function)
        {
            // Same as above, but the generator sees each lane's column and row, for example (ctx)
            // => ctx.X * 0.01f for a horizontal ramp.
            var map = new Map(resolution, numberOfChannels);
            map.Process(function);
            return map;
        }

        /// <summary>
        /// Reads mapA and writes this map's channels block by block. Chunk sizes come from mapA's
        /// resolution, so this map is expected to have the same size. Output channel i reads mapA's
        /// channel min(i, count - 1), so a one-channel mapA feeds every output channel. Passing
        /// this as mapA works because each block is loaded into a vector before the result is
        /// stored over it.
        /// </summary>
        public void Process(Map mapA, Func<Vector<float>, Vector<float>> function)
        {
            var channels = NumberOfChannels;
            Utils.CalculateChunks(mapA._resolutionX, mapA._resolutionY, out var chunks, out var chunkLength);
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                // One scratch buffer per Parallel.For iteration. It starts zeroed, and only its
                // first remainder lanes are ever written. remainder is the same for every channel
                // in the chunk, so the padding lanes stay 0.
                var tmpArray = new float[vectorSize];
                for (var i = 0; i < channels; i++)
                {
                    var mapAChannel = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    var channel = _channels[i];
                    var mapAChannelSpan = new Span<float>(mapAChannel.Data, chunk * chunkLength, chunkLength);
                    var channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    // The tail length comes from mapA's span, which has the same length as the
                    // output span, so both stay aligned.
                    var remainder = mapAChannelSpan.Length % vectorSize;

                    for (var j = 0; j < mapAChannelSpan.Length - remainder; j += vectorSize)
                    {
                        var targetMapB = mapAChannelSpan.Slice(j, vectorSize);
                        var target = channelSpan.Slice(j, vectorSize);
                        // new Vector<float>(span) loads the first Count floats of the slice.
                        var vA = new Vector<float>(targetMapB);
                        var output = function(vA);
                        output.CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = mapAChannelSpan.Length - remainder;
                        var targetMapA = mapAChannelSpan.Slice(offset, remainder);
                        var target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (var j = 0; j < remainder; j++)
                        {
                            // The tail goes through the scratch buffer because building a vector
                            // from a span shorter than Count throws.
                            tmpArray[j] = targetMapA[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var output = function(vA);

                        // Assign results
                        for (var j = 0; j < remainder; j++)
                        {
                            // Only the remainder lanes are written back; results computed from the
                            // zero padding are discarded.
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Row-based like the other context overloads, using this map's own width and height for
        /// both the output and mapA's spans.
        /// </summary>
        public void Process(Map mapA, Func<Vector<float>, ProcessContext, Vector<float>> function)
        {
            var channels = NumberOfChannels;
            int chunks = _resolutionY;
            int chunkLength = _resolutionX;
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                ProcessContext context = new ProcessContext();
                context.Y = new Vector<float>(chunk);

                for (var i = 0; i < channels; i++)
                {
                    context.Channel = new Vector<float>(i);
                    context.sChannel = i;

                    var mapAChannel = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    var channel = _channels[i];
                    var mapAChannelSpan = new Span<float>(mapAChannel.Data, chunk * chunkLength, chunkLength);
                    var channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = mapAChannelSpan.Length % vectorSize;

                    for (var j = 0; j < mapAChannelSpan.Length - remainder; j += vectorSize)
                    {
                        // Count 4 and j 8 give X = 8, 9, 10, 11.
                        context.X = new Vector<float>(j) + _laneOffsets;
                        var targetMapB = mapAChannelSpan.Slice(j, vectorSize);
                        var target = channelSpan.Slice(j, vectorSize);
                        var vA = new Vector<float>(targetMapB);
                        var output = function(vA, context);

                        output.CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = mapAChannelSpan.Length - remainder;
                        // The tail's columns start at offset. At width 10 with Count 4, offset is
                        // 8 and the lanes see columns 8 to 11, of which only 8 and 9 are written.
                        context.X = new Vector<float>(offset) + _laneOffsets;

                        var targetMapA = mapAChannelSpan.Slice(offset, remainder);
                        var target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (var j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var output = function(vA, context);

                        // Assign results
                        for (var j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply a function to each pixel (One argument)
        /// </summary>
        /// <param name="function">x => System.Numerics.Vector<float> e.g.: (x) => 0.1f * x</param>
        public void Process(Func<Vector<float>, Vector<float>> function)
        {
            // Works in place: this map is both the input and the output.
            Process(this, function);
        }

        public void Process(Func<Vector<float>, ProcessContext, Vector<float>> function)
        {
            // In-place context version: this map is both the input and the output.
            Process(this, function);
        }

        /// <summary>
        /// Apply a function to each pixel (One argument)
        /// </summary>
        /// <param name="function">x => System.Numerics.Vector<float> e.g.: (x) => 0.1f * x</param>
        public static Map Generate(Map mapA, Func<Vector<float>, Vector<float>> function)
        {
            // Allocates a map with mapA's size and channel count and fills it, leaving mapA
            // untouched.
            var map = new Map(mapA.Resolution, mapA.NumberOfChannels);
            map.Process(mapA, function);
            return map;
        }

        /// <summary>
        /// Apply a function to each pixel
        /// </summary>
        /// <param name="function">x => System.Numerics.Vector<float> e.g.: (x) => 0.1f * x</param>
        public static Map Generate(Map mapA, Func<Vector<float>, ProcessContext, Vector<float>> function)
        {
            var map = new Map(mapA.Resolution, mapA.NumberOfChannels);
            map.Process(mapA, function);
            return map;
        }

        /// <summary>
        /// Process maps in place (Two arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Func<Vector<float>, Vector<float>, Vector<float>> function)
        {
            // Output channel i combines A and B channels, each clamped to that map's last channel.
            // A three-channel A with a one-channel B pairs A[0], A[1] and A[2] with B[0]. The
            // resolution check only logs, and chunking uses mapA's size.
            CheckResolutionEquality(mapA, mapB);
            var channels = NumberOfChannels;
            Utils.CalculateChunks(mapA._resolutionX, mapA._resolutionY, out var chunks, out var chunkLength);
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                // Second zero-padded scratch buffer, for mapB's tail values.
                var tmpArray2 = new float[vectorSize];
                for (var i = 0; i < channels; i++)
                {
                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    // The tail length is taken from A's span; the B and output spans have the same
                    // chunkLength, so all three line up.
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);
                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);

                        Vector<float> output = function(vA, vB);
                        output.CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var output = function(vA, vB);

                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Process maps in place (Two arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Func<Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            // Row-based version of the two-input overload, with chunks taken from this map's width
            // and height. All input spans use the same row offset as the output.
            CheckResolutionEquality(mapA, mapB);
            var channels = NumberOfChannels;
            int chunks = _resolutionY;
            int chunkLength = _resolutionX;
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                var tmpArray2 = new float[vectorSize];
                ProcessContext context = new ProcessContext();
                context.Y = new Vector<float>(chunk);

                for (var i = 0; i < channels; i++)
                {
                    context.Channel = new Vector<float>(i);
                    context.sChannel = i;

                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        context.X = new Vector<float>(j) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);
                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);

                        Vector<float> output = function(vA, vB, context);
                        output.CopyTo(target);
                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        context.X = new Vector<float>(offset) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var output = function(vA, vB, context);


                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply a function to each pixel (Two arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * (x + y)</param>
        public void Process(Map mapB, Func<Vector<float>, Vector<float>, Vector<float>> function)
        {
            // This map is input A and also the output, so its values are replaced; mapB is only
            // read.
            Process(this, mapB, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Two arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * (x + y)</param>
        public void Process(Map mapB, Func<Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            Process(this, mapB, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Two arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * (x + y)</param>
        public static Map Generate(Map mapA, Map mapB, Func<Vector<float>, Vector<float>, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB);
            Resolution resultResolution = mapA.Resolution;
            // The output channel count is the larger of the two. With a one-channel A and a
            // three-channel B, output channel 2 reads A[0] and B[2].
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB));
            map.Process(mapA, mapB, function);
            return map;
        }

        /// <summary>
        /// Apply a function to each pixel (Two arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * (x + y)</param>
        public static Map Generate(Map mapA, Map mapB, Func<Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB);
            Resolution resultResolution = mapA.Resolution;
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB));
            map.Process(mapA, mapB, function);
            return map;
        }

        /// <summary>
        /// Process maps in place (Three arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            // Same block walk as the two-input version, with a third scratch buffer. Any input
            // with fewer channels repeats its last channel, and chunking follows mapA's size.
            CheckResolutionEquality(mapA, mapB, mapC);
            var channels = NumberOfChannels;
            Utils.CalculateChunks(mapA._resolutionX, mapA._resolutionY, out var chunks, out var chunkLength);
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                var tmpArray2 = new float[vectorSize];
                var tmpArray3 = new float[vectorSize];
                for (var i = 0; i < channels; i++)
                {
                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channelMapC = mapC[Math.Min(i, mapC.NumberOfChannels - 1)];
                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapCSpan = new Span<float>(channelMapC.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> targetMapC = channelMapCSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);
                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);
                        Vector<float> vC = new Vector<float>(targetMapC);

                        Vector<float> output = function(vA, vB, vC);
                        output.CopyTo(target);

                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> targetMapC = channelMapCSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                            tmpArray3[j] = targetMapC[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var vC = new Vector<float>(tmpArray3);
                        var output = function(vA, vB, vC);

                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Process maps in place (Three arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            // Row-based three-input version. context.X and context.Y are set per block and per
            // row, as in the single-input context overload.
            CheckResolutionEquality(mapA, mapB, mapC);
            var channels = NumberOfChannels;
            int chunks = _resolutionY;
            int chunkLength = _resolutionX;
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                var tmpArray2 = new float[vectorSize];
                var tmpArray3 = new float[vectorSize];
                ProcessContext context = new ProcessContext();
                context.Y = new Vector<float>(chunk);

                for (var i = 0; i < channels; i++)
                {
                    context.Channel = new Vector<float>(i);
                    context.sChannel = i;

                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channelMapC = mapC[Math.Min(i, mapC.NumberOfChannels - 1)];
                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapCSpan = new Span<float>(channelMapC.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        context.X = new Vector<float>(j) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> targetMapC = channelMapCSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);
                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);
                        Vector<float> vC = new Vector<float>(targetMapC);

                        Vector<float> output = function(vA, vB, vC, context);
                        output.CopyTo(target);

                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        context.X = new Vector<float>(offset) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> targetMapC = channelMapCSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                            tmpArray3[j] = targetMapC[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var vC = new Vector<float>(tmpArray3);
                        var output = function(vA, vB, vC, context);

                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply a function to each pixel (Three arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => (0.1f * x * y)</param>
        public void Process(Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            // This map is input A and the output; mapB and mapC are read.
            Process(this, mapB, mapC, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Three arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => (0.1f * x * y)</param>
        public void Process(Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            Process(this, mapB, mapC, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Three arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => (0.1f * x * y)</param>
        public static Map Generate(Map mapA, Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB, mapC);
            Resolution resultResolution = mapA.Resolution;
            // MaxNumberOfChannels of the three inputs sets the output channel count.
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB, mapC));
            map.Process(mapA, mapB, mapC, function);
            return map;
        }

        /// <summary>
        /// Apply a function to each pixel (Three arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => (0.1f * x * y)</param>
        public static Map Generate(Map mapA, Map mapB, Map mapC, Func<Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB, mapC);
            Resolution resultResolution = mapA.Resolution;
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB, mapC));
            map.Process(mapA, mapB, mapC, function);
            return map;
        }

        /// <summary>
        /// Process maps in place (Four arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            // Four-input version of the same block walk, with four zero-padded scratch buffers for
            // the tail.
            CheckResolutionEquality(mapA, mapB, mapC, mapD);
            var channels = NumberOfChannels;
            Utils.CalculateChunks(mapA._resolutionX, mapA._resolutionY, out var chunks, out var chunkLength);
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                var tmpArray2 = new float[vectorSize];
                var tmpArray3 = new float[vectorSize];
                var tmpArray4 = new float[vectorSize];
                for (var i = 0; i < channels; i++)
                {
                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channelMapC = mapC[Math.Min(i, mapC.NumberOfChannels - 1)];
                    Channel channelMapD = mapD[Math.Min(i, mapD.NumberOfChannels - 1)];

                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapCSpan = new Span<float>(channelMapC.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapDSpan = new Span<float>(channelMapD.Data, chunk * chunkLength, chunkLength);

                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> targetMapC = channelMapCSpan.Slice(j, vectorSize);
                        Span<float> targetMapD = channelMapDSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);

                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);
                        Vector<float> vC = new Vector<float>(targetMapC);
                        Vector<float> vD = new Vector<float>(targetMapD);

                        Vector<float> output = function(vA, vB, vC, vD);
                        output.CopyTo(target);

                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> targetMapC = channelMapCSpan.Slice(offset, remainder);
                        Span<float> targetMapD = channelMapDSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                            tmpArray3[j] = targetMapC[j];
                            tmpArray4[j] = targetMapD[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var vC = new Vector<float>(tmpArray3);
                        var vD = new Vector<float>(tmpArray4);
                        var output = function(vA, vB, vC, vD);

                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Process maps in place (Four arguments)
        /// </summary>
        public void Process(Map mapA, Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            // Row-based four-input version using this map's width and height; the lambda gets the
            // same context fields as the other context overloads.
            CheckResolutionEquality(mapA, mapB, mapC, mapD);
            var channels = NumberOfChannels;
            int chunks = _resolutionY;
            int chunkLength = _resolutionX;
            var vectorSize = Vector<float>.Count;

            Parallel.For(0, chunks, chunk =>
            {
                var tmpArray = new float[vectorSize];
                var tmpArray2 = new float[vectorSize];
                var tmpArray3 = new float[vectorSize];
                var tmpArray4 = new float[vectorSize];
                ProcessContext context = new ProcessContext();
                context.Y = new Vector<float>(chunk);

                for (var i = 0; i < channels; i++)
                {
                    context.Channel = new Vector<float>(i);
                    context.sChannel = i;

                    Channel channelMapA = mapA[Math.Min(i, mapA.NumberOfChannels - 1)];
                    Channel channelMapB = mapB[Math.Min(i, mapB.NumberOfChannels - 1)];
                    Channel channelMapC = mapC[Math.Min(i, mapC.NumberOfChannels - 1)];
                    Channel channelMapD = mapD[Math.Min(i, mapD.NumberOfChannels - 1)];

                    Channel channel = _channels[i];
                    Span<float> channelMapASpan = new Span<float>(channelMapA.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapBSpan = new Span<float>(channelMapB.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapCSpan = new Span<float>(channelMapC.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelMapDSpan = new Span<float>(channelMapD.Data, chunk * chunkLength, chunkLength);
                    Span<float> channelSpan = new Span<float>(channel.Data, chunk * chunkLength, chunkLength);
                    var remainder = channelMapASpan.Length % vectorSize;

                    for (var j = 0; j < channelMapASpan.Length - remainder; j += vectorSize)
                    {
                        context.X = new Vector<float>(j) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(j, vectorSize);
                        Span<float> targetMapB = channelMapBSpan.Slice(j, vectorSize);
                        Span<float> targetMapC = channelMapCSpan.Slice(j, vectorSize);
                        Span<float> targetMapD = channelMapDSpan.Slice(j, vectorSize);
                        Span<float> target = channelSpan.Slice(j, vectorSize);

                        Vector<float> vA = new Vector<float>(targetMapA);
                        Vector<float> vB = new Vector<float>(targetMapB);
                        Vector<float> vC = new Vector<float>(targetMapC);
                        Vector<float> vD = new Vector<float>(targetMapD);

                        Vector<float> output = function(vA, vB, vC, vD, context);
                        output.CopyTo(target);

                    }

                    // Writing remaining values
                    if (remainder > 0)
                    {
                        var offset = channelMapASpan.Length - remainder;
                        context.X = new Vector<float>(offset) + _laneOffsets;
                        Span<float> targetMapA = channelMapASpan.Slice(offset, remainder);
                        Span<float> targetMapB = channelMapBSpan.Slice(offset, remainder);
                        Span<float> targetMapC = channelMapCSpan.Slice(offset, remainder);
                        Span<float> targetMapD = channelMapDSpan.Slice(offset, remainder);
                        Span<float> target = channelSpan.Slice(offset, remainder);

                        // Setup vectors
                        for (int j = 0; j < remainder; j++)
                        {
                            tmpArray[j] = targetMapA[j];
                            tmpArray2[j] = targetMapB[j];
                            tmpArray3[j] = targetMapC[j];
                            tmpArray4[j] = targetMapD[j];
                        }

                        // Compute remainder    
                        var vA = new Vector<float>(tmpArray);
                        var vB = new Vector<float>(tmpArray2);
                        var vC = new Vector<float>(tmpArray3);
                        var vD = new Vector<float>(tmpArray4);
                        var output = function(vA, vB, vC, vD, context);

                        // Assign results
                        for (int j = 0; j < remainder; j++)
                        {
                            target[j] = output[j];
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply a function to each pixel (Four arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="mapD">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * x + 0.2f * y</param>
        public void Process(Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            // This map is input A and the output; mapB, mapC and mapD are read.
            Process(this, mapB, mapC, mapD, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Four arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="mapD">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * x + 0.2f * y</param>
        public void Process(Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            Process(this, mapB, mapC, mapD, function);
        }

        /// <summary>
        /// Apply a function to each pixel (Four arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="mapD">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * x + 0.2f * y</param>
        public static Map Generate(Map mapA, Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB, mapC, mapD);
            Resolution resultResolution = mapA.Resolution;
            // The output takes the largest channel count of the four inputs and mapA's resolution.
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB, mapC, mapD));
            map.Process(mapA, mapB, mapC, mapD, function);
            return map;
        }

        /// <summary>
        /// Apply a function to each pixel (Four arguments)
        /// </summary>
        /// <param name="mapB">Map to be operated on</param>
        /// <param name="mapC">Map to be operated on</param>
        /// <param name="mapD">Map to be operated on</param>
        /// <param name="function">(x, y) => System.Numerics.Vector<float> e.g.: (x, y) => 0.1f * x + 0.2f * y</param>
        public static Map Generate(Map mapA, Map mapB, Map mapC, Map mapD, Func<Vector<float>, Vector<float>, Vector<float>, Vector<float>, ProcessContext, Vector<float>> function)
        {
            CheckResolutionEquality(mapA, mapB, mapC, mapD);
            Resolution resultResolution = mapA.Resolution;
            Map map = new Map(resultResolution, Utils.MaxNumberOfChannels(mapA, mapB, mapC, mapD));
            map.Process(mapA, mapB, mapC, mapD, function);
            return map;
        }
        #endregion

        #region Channel
        /// <summary>
        /// One plane of floats stored row-major in a pooled array that can be longer than width *
        /// height. The channel owns that array and hands it back to the pool on Dispose or
        /// finalization, after which Data is null.
        /// </summary>
        [Serializable]
        public class Channel : IDisposable
        {
            // Save the data arrays as a list of them
            private float[] _data;

            // Resolution
            private int _resolutionX;
            private int _resolutionY;
            bool _isDisposed = false;

            public Channel(Resolution resolution)
            {
                _resolutionX = resolution.X;
                _resolutionY = resolution.Y;
                // allocateArray does not initialise the array. ArrayPool.Shared can hand back an
                // array that still holds earlier values, so callers that need zeros call Clear.
                _data = allocateArray(_resolutionX * _resolutionY);
            }

            /// <summary>
            /// Copy channel
            /// </summary>
            /// <param name="other">Other channel</param>
            public Channel(Channel other)
            {
                // Copies only the first width * height values of other. other must not be
                // disposed, because a null source makes Array.Copy throw.
                _resolutionX = other._resolutionX;
                _resolutionY = other._resolutionY;
                var length = _resolutionX * _resolutionY;
                _data = allocateArray(length);

                Utils.CopyArray(other._data, 0, _data, 0, length);
            }

            public Channel(Resolution resolution, float[] data)
            {
                _resolutionX = resolution.X;
                _resolutionY = resolution.Y;
                _data = allocateArray(_resolutionX * _resolutionY);

                // Copies resolution.Area values. data must hold at least that many or Array.Copy
                // throws, and anything past that is ignored.
                Utils.CopyArray(data, 0, _data, 0, resolution.Area);
            }

            ~Channel()
            {
                Dispose(false);
            }

            /// <summary>
            /// Dispose and the finalizer take the same path: Dispose(bool) does not check the flag,
            /// and both return the array to the pool.
            /// </summary>
            public void Dispose()
            {
                Dispose(false);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!_isDisposed)
                {
                    // Interlocked.Exchange takes the array and stores null in one step, so only
                    // one caller can get the non-null array and return it.
                    var data = Interlocked.Exchange(ref _data, null!);
                    if (data != null)
                    {
                        Pool.Return(data);
                    }

                    _isDisposed = true;
                }
            }

            public float this[int x, int y]
            {
                get => _data[y * _resolutionX + x];
                set => _data[y * _resolutionX + x] = value;
            }

            public float[] Data => _data;

            public Resolution Resolution => new Resolution(_resolutionX, _resolutionY);

            /// <summary>
            /// Fills the whole backing array with value through Utils.ClearArray, including any
            /// part beyond the grid.
            /// </summary>
            public void Clear(float value)
            {
                Utils.ClearArray(_data, value);
            }

            /// <summary>
            /// Clear array with zeroes
            /// </summary>
            public void Clear()
            {
                Utils.InitArray(_data);
            }

            /// <summary>
            /// Interpolates the value at a given (x,y) using a bilinear interpolation with percentage-based sampling
            /// </summary>
            /// <param name="position">X,Y position in space (0.0f is leftmost column)</param>
            /// <param name="edgeBehaviour">how samples outside the grid are handled</param>
            /// <returns></returns>
            public float InterpolateBilinear(Vector2 position, EdgeBehaviour edgeBehaviour)
            {
                position.X -= 0f;
                position.Y -= 0f;

                // The (int) cast truncates toward zero. For position (2.25, 3.5) the corners are
                // columns 2 and 3 and rows 3 and 4, with tX 0.25 and tY 0.5.
                int m0 = (int)position.X;
                int n0 = (int)position.Y;
                int m1 = m0 + 1;
                int n1 = n0 + 1;

                float tX = (position.X - m0);
                float tY = (position.Y - n0);

                // Clamp pins each corner index into 0 to size - 1 on its own. At x = 511.5 on
                // width 512, both columns are 511 and the sample equals that column. The weights
                // still come from the unclamped position.
                if (edgeBehaviour == EdgeBehaviour.Clamp)
                {
                    m0 = Math.Min(Math.Max(m0, 0), _resolutionX - 1);
                    n0 = Math.Min(Math.Max(n0, 0), _resolutionY - 1);
                    m1 = Math.Min(Math.Max(m1, 0), _resolutionX - 1);
                    n1 = Math.Min(Math.Max(n1, 0), _resolutionY - 1);
                }
                else
                {
                    // Any behaviour other than Clamp mirrors the index about the edge pixel once:
                    // -1 maps to 1, and at width 512 index 512 maps to 510.
                    m0 = m0 < 0 ? -m0 : (m0 < _resolutionX ? m0 : ((_resolutionX - 1) - (m0 - (_resolutionX - 1))));
                    m1 = m1 < 0 ? -m1 : (m1 < _resolutionX ? m1 : ((_resolutionX - 1) - (m1 - (_resolutionX - 1))));
                    n0 = n0 < 0 ? -n0 : (n0 < _resolutionY ? n0 : ((_resolutionY - 1) - (n0 - (_resolutionY - 1))));
                    n1 = n1 < 0 ? -n1 : (n1 < _resolutionY ? n1 : ((_resolutionY - 1) - (n1 - (_resolutionY - 1))));
                }

                // Blends each row pair across x with tX, then blends the two results across y with
                // tY. For (2.25, 3.5) that is 0.5 * (0.75 * v(2,3) + 0.25 * v(3,3)) + 0.5 * (0.75
                // * v(2,4) + 0.25 * v(3,4)).
                return (this[m0, n0] * (1.0f - tX) + this[m1, n0] * tX) * (1 - tY) +
                       (this[m0, n1] * (1.0f - tX) + this[m1, n1] * tX) * tY;
            }

            /// <summary>
            /// Interpolates the value at a given (x,y) using a bilinear interpolation
            /// </summary>
            /// <param name="position">X,Y position in space (0.0f is leftmost column)</param>
            /// <returns></returns>
            public float InterpolateBilinear(Vector2 position)
            {
                position.X -= 0f;
                position.Y -= 0f;

                int m0 = (int)position.X;
                int n0 = (int)position.Y;
                float tX = (position.X - m0);
                float tY = (position.Y - n0);

                // This overload always clamps, and it picks the right and lower neighbours after
                // clamping. At x 511.7 on width 512, both m0 and m1 are 511, so the right edge
                // repeats the last column.
                m0 = Math.Min(Math.Max(m0, 0), _resolutionX - 1);
                n0 = Math.Min(Math.Max(n0, 0), _resolutionY - 1);
                int m1 = m0 + 1;
                int n1 = n0 + 1;
                m1 = Math.Min(m1, _resolutionX - 1);
                n1 = Math.Min(n1, _resolutionY - 1);

                return (this[m0, n0] * (1.0f - tX) + this[m1, n0] * tX) * (1 - tY) +
                       (this[m0, n1] * (1.0f - tX) + this[m1, n1] * tX) * tY;
            }

            /// <summary>
            /// Lock-free add. It reads the cell, computes the sum and stores it only if the cell
            /// still holds the value it read. If another thread changed the cell in between,
            /// CompareExchange returns the newer value and the loop retries. Adding 0.5 to 1.0
            /// stores 1.5 and returns 1.0.
            /// </summary>
            public float AtomicAdd(int x, int y, float value)
            {
                int index = y * _resolutionX + x;
                float initialValue, computedValue;

                do
                {
                    initialValue = _data[index];
                    computedValue = initialValue + value;
                }
                while (Interlocked.CompareExchange(ref _data[index], computedValue, initialValue) != initialValue);

                return initialValue;
            }

            /// <summary>
            /// Also clears _isDisposed, because every constructor allocates through here. With
            /// _useArrayPool set, the array comes from Pool; otherwise it is a new, zeroed float
            /// array.
            /// </summary>
            private float[] allocateArray(int length)
            {
                _isDisposed = false;

                if (_useArrayPool)
                {
                    return Pool.Allocate(length);
                }

                return new float[length];
            }

            /// <summary>
            /// Logs a warning and the stack trace for each channel whose size differs from the
            /// first; it never throws.
            /// </summary>
            private static void CheckResolutionEquality(params Channel[] channels)
            {
                for (var i = 1; i < channels.Length; i++)
                {
                    if (!channels[i].Resolution.Equals(channels[0].Resolution))
                    {
                        Log.Warning("Operator operations cannot be made with maps with different resolutions.");
                        Log.Error(Environment.StackTrace);
                    }
                }
            }

            /// <summary>
            /// Copies exactly width * height values, leaving out any extra pooled length, into a
            /// new array the caller owns.
            /// </summary>
            public float[] ToArray()
            {
                var result = new float[Resolution.Area];
                Utils.CopyArray(_data, 0, result, 0, result.Length);
                return result;
            }
        }
        #endregion

        #region RGB
        /// <summary>
        /// Colour view over three channel arrays shared with the owning map. It stores only
        /// references, so it reads and writes live channel data and keeps no pixel data of its own.
        /// </summary>
        [Serializable]
        public class _RGB
        {
            public _RGB(Resolution resolution, float[] rData, float[] gData, float[] bData)
            {
                this.rData = rData;
                this.gData = gData;
                this.bData = bData;
                this.resolutionX = resolution.X;
                this.resolutionY = resolution.Y;
            }

            // RGB information
            private float[] rData;
            private float[] gData;
            private float[] bData;
            private int resolutionX;
            private int resolutionY;

            public Color this[int x, int y]
            {
                get
                {
                    // Each read builds a new Color from the three arrays at the same flat index.
                    var index = y * resolutionX + x;
                    return new Color(rData[index], gData[index], bData[index]);
                }
                set
                {
                    var index = y * resolutionX + x;
                    // Writes go in R, G, B order. When arrays alias, as on one- or two-channel
                    // maps, the later component overwrites the earlier one.
                    rData[index] = value.R;
                    gData[index] = value.G;
                    bData[index] = value.B;
                }
            }
        }
        #endregion
        
        #region Pool

        /// <summary>
        /// Pool is essentialy GC.
        /// </summary>
        static class Pool
        {
            /// <summary>
            /// Running counts of rents and returns. Their difference, the number of arrays handed
            /// out and not yet returned, drives the collection schedule.
            /// </summary>
            static int allocated;
            static int returned;

            internal static float[] Allocate(int minimumLength)
            {
                allocated++;

                // Discover an ideal number of allocations for the garbage collector
                var autoCollectIndex = Math.Min(Math.Max((int)(50000 / ((float)minimumLength * 512 / 1024 + 100)), 1), 315);
                // Collects when the outstanding count modulo the interval equals interval - 1.
                // With an interval of 1 that is true on every call, so each large allocation runs
                // GC.Collect.
                if ((allocated - returned) % autoCollectIndex == autoCollectIndex - 1)
                {
                    GC.Collect();
                }

                // Rent returns an array of at least minimumLength. ArrayPool.Shared may return a
                // longer one, and it does not clear it.
                return ArrayPool<float>.Shared.Rent(minimumLength);
            }

            internal static void Return(float[] array)
            {
                ArrayPool<float>.Shared.Return(array);
                returned++;
            }
        }
        #endregion

        #region Utils
        private static class Utils
        {
            /// <summary>
            /// Returns 0 when given no maps; Generate uses the result to size its output.
            /// </summary>
            public static int MaxNumberOfChannels(params Map[] maps)
            {
                var channels = 0;
                foreach (var map in maps)
                {
                    channels = Math.Max(channels, map.NumberOfChannels);
                }

                return channels;
            }

            public static void CalculateChunks(int resolutionX, int resolutionY, out int chunks, out int chunkLength)
            {
                // chunks * chunkLength always equals resolutionX * resolutionY, because the
                // product divided by the smaller side is exactly the larger side: 300 x 200 gives
                // 200 chunks of 300. A zero side makes the integer division throw
                // DivideByZeroException.
                chunks = Math.Min(resolutionY, resolutionX);
                chunkLength = resolutionX * resolutionY / chunks;
            }

            public static void CopyArray(float[] src, int srcOffset, float[] dst, int dstOffset, int length)
            {
                Array.Copy(src, srcOffset, dst, dstOffset, length);
            }

            public static void InitArray(float[] array)
            {
                // Zeroes the full array length in one block write. It takes a reference to
                // array[0], so an empty array throws.
                Unsafe.InitBlockUnaligned(ref Unsafe.As<float, byte>(ref array[0]), 0, (uint)(array.Length * Unsafe.SizeOf<float>()));
            }

            public static void ClearArray(float[] array, float value)
            {
                // Stores whole vectors while a full vector still fits, then writes the rest one at
                // a time. Length 19 with Count 8 fills indices 0 to 15 with two vector stores and
                // 16 to 18 in the scalar loop.
                var chunk = new Vector<float>(value);
                int vectorSizeOf = Vector<float>.Count;
                int i = 0;
                for (; i <= array.Length - vectorSizeOf; i += vectorSizeOf)
                {
                    var span = new Span<float>(array, i, vectorSizeOf);
                    chunk.CopyTo(span);
                }

                for (; i < array.Length; i++)
                {
                    array[i] = value;
                }
            }
        }
        #endregion

        #region ProcessContext

        /// <summary>
        /// Argument used for some processing functions
        /// </summary>
        public struct ProcessContext
        {
            /// <summary>
            /// X holds each lane's column and Y the row, both as floats, so coordinates stay exact
            /// only up to 16,777,216.
            /// </summary>
            public Vector<float> X;
            public Vector<float> Y;
            /// <summary>
            /// The output channel index repeated in every lane. sChannel below holds the same index
            /// as an int, for branching inside the lambda.
            /// </summary>
            public Vector<float> Channel;
            public int sChannel;
        }

        #endregion
    }
}
