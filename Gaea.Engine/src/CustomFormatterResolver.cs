/*
 * Supplies MessagePack formatters for the engine's statistics types and for the two dictionary
 * shapes those types contain. A resolver request for a type goes through a per-type generic cache.
 * That cache's static constructor asks a type-to-index table for a formatter once. Types outside
 * the table get null, which tells MessagePack that this resolver does not handle them. The two
 * formatters write each object as a positional array and read it back by position, taking nested
 * string and dictionary formatters from the options' resolver.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MessagePack;
using MessagePack.Formatters;
using DalsaTec.Gaea.Engine;

internal class CustomFormatterResolver : IFormatterResolver
{
	/// <summary>
	/// Private, so the static Instance is the only instance.
	/// </summary>
	private CustomFormatterResolver()
	{
	}

	public IMessagePackFormatter<T> GetFormatter<T>()
	{
		// The runtime initializes each closed FormatterCache<T> once, so the formatter is created
		// on the first request for T and later calls only read the stored field; for an
		// unsupported T the field stays null.
		return FormatterCache<T>.Formatter;
	}

	static CustomFormatterResolver()
	{
		Instance = new CustomFormatterResolver();
	}

	public static readonly IFormatterResolver Instance;

	private static class FormatterCache<T0>
	{
		internal static readonly IMessagePackFormatter<T0> Formatter;

		static FormatterCache()
		{
			object obj = FormatterLookup.CreateFormatter(typeof(T0));
			if (obj != null)
			{
				Formatter = (IMessagePackFormatter<T0>)obj;
			}
		}
	}

	private static class FormatterLookup
	{
		internal static object CreateFormatter(Type type)
		{
			// The lookup has two steps: the table yields an index, and the switch builds a new
			// formatter for it. A type missing from the table, or an index with no case, falls
			// through to null.
			Dictionary<Type, int> dictionary = typeIndices;
			int value;
			if (dictionary.TryGetValue(type, out value))
			{
				switch (value)
				{
				case 0:
					return new DictionaryFormatter<string, DalsaTec.Gaea.Engine.ConnectionStatistic>();
				case 1:
					return new DictionaryFormatter<string, int>();
				case 2:
					return new GaeaFormatters.EngineFormatters.StatisticsFormatters.ConnectionStatisticFormatter();
				case 3:
					return new GaeaFormatters.EngineFormatters.StatisticsFormatters.StatisticsDataFormatter();
				}
			}
			return null;
		}

		private static readonly Dictionary<Type, int> typeIndices = new Dictionary<Type, int>(4)
		{
			{
				typeof(Dictionary<string, DalsaTec.Gaea.Engine.ConnectionStatistic>),
				0
			},
			{
				typeof(Dictionary<string, int>),
				1
			},
			{
				typeof(DalsaTec.Gaea.Engine.ConnectionStatistic),
				2
			},
			{
				typeof(DalsaTec.Gaea.Engine.StatisticsData),
				3
			}
		};
	}

	internal class GaeaFormatters
	{
		internal class EngineFormatters
		{
			internal class StatisticsFormatters
			{
				/// <summary>
				/// The wire form is a four-element array of Node, Port, Target, then Count as an
				/// integer; Serialize and Deserialize must agree on these positions.
				/// </summary>
				internal sealed class ConnectionStatisticFormatter : IMessagePackFormatter<DalsaTec.Gaea.Engine.ConnectionStatistic>, IMessagePackFormatter
				{
					public void Serialize(ref MessagePackWriter writer, DalsaTec.Gaea.Engine.ConnectionStatistic value, MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}
						IFormatterResolver resolver = options.Resolver;
						writer.WriteArrayHeader(4);
						resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Node, options);
						resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Port, options);
						resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Target, options);
						writer.Write(value.Count);
					}

					public DalsaTec.Gaea.Engine.ConnectionStatistic Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}
						// DepthStep raises the reader's nesting depth and enforces the options'
						// maximum depth. The decrement before returning undoes it, so the two must
						// stay paired on every non-nil path.
						options.Security.DepthStep(ref reader);
						IFormatterResolver resolver = options.Resolver;
						int length = reader.ReadArrayHeader();
						string node = null;
						string port = null;
						string target = null;
						int count = 0;
						// Values are read by position: a six-element array fills all four values
						// and skips elements 4 and 5, while a two-element array leaves target null
						// and count 0.
						for (int i = 0; i < length; i++)
						{
							switch (i)
							{
							case 0:
								node = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
								continue;
							case 1:
								port = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
								continue;
							case 2:
								target = resolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
								continue;
							case 3:
								count = reader.ReadInt32();
								continue;
							}
							reader.Skip();
						}
						DalsaTec.Gaea.Engine.ConnectionStatistic connectionStatistic = new DalsaTec.Gaea.Engine.ConnectionStatistic(node, port, target);
						// Count is assigned only when the array had a fourth element; otherwise it
						// keeps whatever value the constructor gave it.
						if (length > 3)
						{
							connectionStatistic.Count = count;
						}
						ref MessagePackReader reference = ref reader;
						int depth = reference.Depth;
						reference.Depth = depth - 1;
						return connectionStatistic;
					}
				}

				internal sealed class StatisticsDataFormatter : IMessagePackFormatter<DalsaTec.Gaea.Engine.StatisticsData>, IMessagePackFormatter
				{
					public void Serialize(ref MessagePackWriter writer, DalsaTec.Gaea.Engine.StatisticsData value, MessagePackSerializerOptions options)
					{
						if (value == null)
						{
							writer.WriteNil();
							return;
						}
						IFormatterResolver resolver = options.Resolver;
						writer.WriteArrayHeader(2);
						// The dictionaries are written through the options' resolver; when this
						// resolver is part of it, the DictionaryFormatter entries in the table
						// serve these two types.
						resolver.GetFormatterWithVerify<Dictionary<string, int>>().Serialize(ref writer, value.NodeUsage, options);
						resolver.GetFormatterWithVerify<Dictionary<string, DalsaTec.Gaea.Engine.ConnectionStatistic>>().Serialize(ref writer, value.ConnectionStats, options);
					}

					public DalsaTec.Gaea.Engine.StatisticsData Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
					{
						if (reader.TryReadNil())
						{
							return null;
						}
						options.Security.DepthStep(ref reader);
						IFormatterResolver resolver = options.Resolver;
						int length = reader.ReadArrayHeader();
						// The object is built first, and only properties whose positions are
						// present are overwritten. An empty array therefore returns a
						// StatisticsData with its default property values, and elements past index
						// 1 are skipped.
						DalsaTec.Gaea.Engine.StatisticsData statisticsData = new DalsaTec.Gaea.Engine.StatisticsData();
						for (int i = 0; i < length; i++)
						{
							switch (i)
							{
							case 0:
								statisticsData.NodeUsage = resolver.GetFormatterWithVerify<Dictionary<string, int>>().Deserialize(ref reader, options);
								continue;
							case 1:
								statisticsData.ConnectionStats = resolver.GetFormatterWithVerify<Dictionary<string, DalsaTec.Gaea.Engine.ConnectionStatistic>>().Deserialize(ref reader, options);
								continue;
							}
							reader.Skip();
						}
						ref MessagePackReader reference = ref reader;
						int depth = reference.Depth;
						reference.Depth = depth - 1;
						return statisticsData;
					}
				}
			}
		}
	}
}
