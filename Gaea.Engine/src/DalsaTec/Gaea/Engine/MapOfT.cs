using System;

namespace DalsaTec.Gaea.Engine
{
	/// <summary>
	///     Represents a matrix of pixel height values.
	/// </summary>
	public class Map<DataType> : IDisposable
	{
		/// <summary>
		///     The individual channels of data.
		/// </summary>
		private Channel[] Channels;

		/// <summary>
		///     The array that holds the first channel's pixel data.
		/// </summary>
		private DataType[] primaryData;

		/// <summary>
		///     The array that holds the first channel's pixel data.
		/// </summary>
		private DataType[] secondaryData;

		/// <summary>
		///     The array that holds the second channel's pixel data.
		/// </summary>
		private DataType[] tertiaryData;

		/// <summary>
		///     The array that holds the third channel's pixel data.
		/// </summary>
		private DataType[] quaternaryData;
		/// <summary>
		/// One entry per channel, same order as Channels, so the three-index indexer can address
		/// any channel directly.
		/// </summary>
		private DataType[][] allChannelData;

		/// <summary>
		///     First channel.
		/// </summary>
		private Channel redChannel;

		/// <summary>
		///     Second channel.
		/// </summary>
		private Channel greenChannel;

		/// <summary>
		///     Third channel.
		/// </summary>
		private Channel blueChannel;
		private readonly object syncLock = new();
		private bool isDisposed;
		private int width;
		private int height;

		/// <summary>
		///     RGB channel group.
		/// </summary>
		private RgbView rgbView;

		/// <summary>
		///     Creates a new instance of <see cref="Map{DataType}" />.
		/// </summary>
		public Map(Resolution resolution, int numberOfChannels = 1)
		{
			width = resolution.X;
			height = resolution.Y;

			Channels = new Channel[numberOfChannels];
			for (int i = 0; i < numberOfChannels; i++)
			{
				// Each channel rents its own buffer of width * height elements.
				Channels[i] = new Channel(Resolution);
			}

			InitializeViews();
		}

		/// <summary>
		///     Creates a new instance of <see cref="Map{DataType}" />.
		/// </summary>
		public Map(params Map<DataType>[] maps)
		{
			width = maps[0].Resolution.X;
			height = maps[0].Resolution.Y;

			var numberOfChannels = 0;
			for (int i = 0; i < maps.Length; i++)
			{
				numberOfChannels += maps[i].NumberOfChannels;
			}

			Channels = new Channel[numberOfChannels];
			var idx = 0;

			for (int i = 0; i < maps.Length; i++)
			{
				// Every source map must match the first map's resolution; a mismatch throws after
				// earlier channels were already copied.
				ValidateResolution(this, maps[i]);
				for (int j = 0; j < maps[i].NumberOfChannels; j++)
				{
					// Channels are deep-copied in source order, so the new map does not share
					// buffers with its sources.
					Channels[idx++] = new Channel(maps[i][j]);
				}
			}

			InitializeViews();
		}

		/// <summary>
		///     Creates a new instance of <see cref="Map{DataType}" />.
		/// </summary>
		public Map(Resolution resolution, params DataType[][] maps)
		{
			width = resolution.X;
			height = resolution.Y;

			var numberOfChannels = maps.Length;
			Channels = new Channel[numberOfChannels];

			for (int i = 0; i < maps.Length; i++)
			{
				// Each array must hold exactly width * height values; a longer or shorter one
				// throws.
				if (maps[i].Length != (width * height))
				{
					throw new Exception("Input array size does not match resolution.");
				}

				Channels[i] = new Channel(resolution, maps[i]);
			}

			InitializeViews();
		}

		~Map()
		{
			// The finalizer passes false and leaves the channels alone, since they may still be
			// referenced elsewhere.
			Dispose(false);
		}

		/// <summary>
		///  Deallocates map data.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		///     Gets the data array of the map.<br />
		///     The map is stored as a 1-dimensional array,
		///     where each row is appended into a single array.
		/// </summary>
		public DataType[] Data => primaryData;

		/// <summary>
		/// Deallocates map data.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// The lock and flag make repeated or concurrent disposal release channel buffers only
			// once.
			lock (syncLock)
			{
				if (!isDisposed)
				{
					if (disposing)
					{
						for (var i = 0; i < Channels.Length; i++)
						{
							var channel = Channels[i];
							channel?.Dispose();
						}

						allChannelData = null;
						primaryData = null;
						secondaryData = null;
						tertiaryData = null;
						quaternaryData = null;
						redChannel = null;
						greenChannel = null;
						blueChannel = null;
						rgbView = null;
					}

					isDisposed = true;
				}
			}
		}

		/// <summary>
		/// Copy constructor.
		/// </summary>
		public Map(params Channel[] channels)
		{
			width = channels[0].Resolution.X;
			height = channels[0].Resolution.Y;

			int channelCount = channels.Length;
			Channels = new Channel[channelCount];

			for (int i = 0; i < channels.Length; i++)
			{
				Channels[i] = new Channel(channels[i]);
				// The copy is made before the resolution check, so a mismatch throws with that
				// copy already rented.
				if (!channels[i].Resolution.Equals(channels[0].Resolution))
				{
					throw new Exception("Input array size does not match resolution.");
				}
			}

			InitializeViews();
		}

		/// <summary>
		/// Creates a copy of the map.
		/// </summary>
		/// <returns></returns>
		public Map<DataType> Copy()
		{
			return new Map<DataType>(this);
		}

		private void InitializeViews()
		{
			allChannelData = new DataType[NumberOfChannels][];
			for (int i = 0; i < NumberOfChannels; i++)
			{
				allChannelData[i] = Channels[i].Data;
			}

			primaryData = Channels[0].Data;
			// secondaryData also points at channel 0, so the RGB group's red array is the primary
			// channel's buffer and writes through the two-index indexer show up in it.
			secondaryData = Channels[0].Data;
			// With fewer than three channels the missing ones reuse the last channel; a
			// one-channel map gives R, G and B the same array.
			tertiaryData = Channels[Math.Min(1, NumberOfChannels - 1)].Data;
			quaternaryData = Channels[Math.Min(2, NumberOfChannels - 1)].Data;
			redChannel = Channels[0];
			greenChannel = Channels[Math.Min(1, NumberOfChannels - 1)];
			blueChannel = Channels[Math.Min(2, NumberOfChannels - 1)];
			rgbView = new RgbView(Resolution, secondaryData, tertiaryData, quaternaryData);
		}

		/// <summary>
		///     Gets/sets the map value at the given coordinates.
		/// </summary>
		/// <param name="x">X coordinate.</param>
		/// <param name="y">Y coordinate.</param>
		public DataType this[int x, int y]
		{
			// Row-major layout: (x, y) maps to y * width + x, e.g. x 3, y 2 on a width of 10 is
			// index 23. Coordinates are not range-checked against width.
			get => primaryData[y * width + x];
			set => primaryData[y * width + x] = value;
		}

		/// <summary>
		/// Gets/sets the map value at the given channel and coordinates.
		/// </summary>
		/// <param name="channel">Channel.</param>
		/// <param name="x">X coordinate.</param>
		/// <param name="y">Y coordinate.</param>
		public DataType this[int channel, int x, int y]
		{
			get => allChannelData[channel][y * width + x];
			set => allChannelData[channel][y * width + x] = value;
		}

		/// <summary>
		/// Gets the requested channel.
		/// </summary>
		/// <param name="channel">Channel.</param>
		public Channel this[int channel] => Channels[channel];

		/// <summary>
		/// The number of channels in the Map.
		/// </summary>
		/// <returns></returns>
		public int NumberOfChannels => Channels.Length;

		/// <summary>
		/// The R (first) channel of the Map. No copy is made.
		/// </summary>
		/// <returns></returns>
		public Channel R => redChannel;

		/// <summary>
		/// The G (second) channel of the Map. No copy is made.
		/// </summary>
		/// <returns></returns>
		public Channel G => greenChannel;

		/// <summary>
		/// The B (third) map of the Map. No copy is made.
		/// </summary>
		/// <returns></returns>
		public Channel B => blueChannel;

		/// <summary>
		/// Clears all the values in the map to the given values.
		/// </summary>
		public void Clear(params DataType[] values)
		{
			var idx = 0;
			// Values are matched to channels by position; once they run out the last value is
			// repeated, e.g. two values on four channels fill with v0, v1, v1, v1. An empty array
			// throws.
			for (var i = 0; i < Channels.Length; i++, idx = Math.Min(idx + 1, values.Length - 1))
			{
				Channels[i].Clear(values[idx]);
			}

		}

		/// <summary>
		/// Clears all the values in the map to the given values.
		/// </summary>
		public void Clear()
		{
			for (var i = 0; i < Channels.Length; i++)
			{
				Channels[i].Clear();
			}
		}

		/// <summary>
		///     Returns the resolution of the map.
		/// </summary>
		public Resolution Resolution => new(width, height);

		/// <summary>
		/// Checks if two maps are of the same resolution.
		/// </summary>
		private static void ValidateResolution(Map<DataType> map1, Map<DataType> map2)
		{
			if (!map1.Resolution.Equals(map2.Resolution))
			{
				throw new Exception("Input map resolutions do not match.");
			}
		}

		/// <summary>
		/// The RGB channel group of the Map. No copy is made.
		/// </summary>
		/// <returns></returns>
		public RgbView RGB => rgbView;

		/// <summary>
		/// Serves as a representation of a map's raw data comprising of a 1-dimensional array of values.
		/// </summary>
		public class Channel
		{
			private DataType[] pixels;
			private readonly int width;
			private readonly int height;

			/// <summary>
			/// Whether channel arrays are rented from the pool
			/// instead of being allocated directly.
			/// </summary>
			private static readonly bool usePooledAllocation = true;

			/// <summary>
			/// Marked as true after the memory has been released
			/// after a call to <see cref="Channel.Dispose"/>.
			/// </summary>
			private bool isDisposed = false;

			/// <summary>
			/// Creates a new instance of <see cref="Channel" />.
			/// </summary>
			/// <param name="resolution">The resolution of the map.</param>
			public Channel(Resolution resolution)
			{
				width = resolution.X;
				height = resolution.Y;
				pixels = Allocate(width * height);
			}

			/// <summary>
			/// Copy constructor.
			/// </summary>
			public Channel(Channel other)
			{
				width = other.width;
				height = other.height;
				pixels = Allocate(width * height);
				// Copies only width * height elements, ignoring any extra pooled length in either
				// array.
				ArrayOps.CopyRange(other.pixels, 0, pixels, 0, pixels.Length);
			}

			/// <summary>
			/// Copy constructor.
			/// </summary>
			public Channel(Resolution resolution, DataType[] data)
			{
				width = resolution.X;
				height = resolution.Y;
				pixels = Allocate(width * height);
				ArrayOps.CopyRange(data, 0, pixels, 0, width * height);
			}

			~Channel()
			{
				Dispose();
			}

			/// <summary>
			/// Returns this channel's memory to the pooling system
			/// and marks it as unusable.
			/// </summary>
			public void Dispose()
			{
				if (!isDisposed)
				{
					if (usePooledAllocation)
					{
						// After return the buffer belongs to the pool; any Data reference still
						// held must no longer be used.
						ArrayAllocator.Return(pixels);
					}
					isDisposed = true;
					pixels = null;
				}
			}

			/// <summary>
			/// Gets/sets the map value at the given coordinates.
			/// </summary>
			/// <param name="x">X coordinate.</param>
			/// <param name="y">Y coordinate.</param>
			public DataType this[int x, int y]
			{
				get => pixels[y * width + x];
				set => pixels[y * width + x] = value;
			}

			/// <summary>
			/// Gets the map's raw 1-dimensional array of values.
			/// </summary>
			public DataType[] Data => pixels;

			/// <summary>
			///     Returns the resolution of the map.
			/// </summary>
			public Resolution Resolution => new(width, height);

			/// <summary>
			/// Clears all the values in the map to the given value.
			/// </summary>
			public void Clear(DataType value)
			{
				ArrayOps.FillArray(pixels, value);
			}

			/// <summary>
			/// Clears all the values in the map.
			/// </summary>
			public void Clear()
			{
				ArrayOps.ClearArray(pixels);
			}

			/// <summary>
			/// Grabs a pooled array
			/// </summary>
			/// <param name="len"></param>
			/// <returns></returns>
			private DataType[] Allocate(int len)
			{
				// Reset here so a freshly constructed channel is always considered live.
				isDisposed = false;
				if (usePooledAllocation)
				{
					return ArrayAllocator.Rent(len);
				}
				return new DataType[len];
			}

		}

		/// <summary>
		/// Group for sets of RGB channels
		/// </summary>
		public class RgbView
		{
			private DataType[] rPixels;
			private DataType[] gPixels;
			private DataType[] bPixels;
			private readonly int width;
			private readonly int height;

			/// <summary>
			/// Creates an RGB group.
			/// </summary>
			public RgbView(Resolution resolution, DataType[] rData, DataType[] gData, DataType[] bData)
			{
				rPixels = rData;
				gPixels = gData;
				bPixels = bData;
				width = resolution.X;
				height = resolution.Y;
			}
		}




		/// <summary>
		/// Handles GC for map arrays
		/// </summary>
		private static class ArrayAllocator
		{
			private static int allocationCount = 0;
			private static int releaseCount = 0;

			public static DataType[] Rent(int length)
			{
				allocationCount++;
				// Collection interval shrinks as arrays grow: length 1000 gives 102400 / 81250 =
				// 1, clamped up to 2; very small arrays still hit the 74 ceiling only if the
				// quotient exceeds it, which the 80000 term prevents.
				var _size2 = Math.Min(Math.Max((int)((100 * 1024) / ((length * 5f / 4.0f) + 80000.0f)), 2), 74);

				// A forced generation-1 collection runs once per interval of outstanding rentals,
				// counted as rentals minus returns.
				if ((allocationCount - releaseCount) % _size2 == (_size2 - 1))
				{
					GC.Collect(1, GCCollectionMode.Forced, true, true);
				}
				// Pooled arrays may be longer than requested; callers use width * height, not the
				// array length, for bounds.
				return SharedArrayPool<DataType>.Rent(length);
			}
			public static void Return(DataType[] array)
			{
				SharedArrayPool<DataType>.Return(array);
				releaseCount++;
			}
		}



		/// <summary>
		/// Various and sundry array tasks
		/// </summary>
		private static class ArrayOps
		{
			public static void CopyRange<T0>(DataType[] source, int sourceIndex, T0[] destination, int destinationIndex, int length)
			{
				Array.Copy(source, sourceIndex, destination, destinationIndex, length);
			}
			public static void ClearArray(DataType[] array)
			{
				Array.Clear(array, 0, array.Length);
			}
			public static void FillArray(DataType[] array, DataType value)
			{
				Array.Fill(array, value);
			}
		}

	}
}
