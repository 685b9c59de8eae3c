/*
 * Supplies MessagePack formatters for three swarm host types: the message type enum, the message
 * and the request. GetFormatter<T> reads a per-type static cache. The first read for each T
 * triggers the cache's static constructor, which asks the helper once; the helper maps the Type to
 * an index and builds the matching formatter, or yields null for any other type. Messages and
 * requests go on the wire as arrays whose element positions stand for properties, while the enum
 * is a single byte. Formatters fetch the formatters for their members from options.Resolver, so
 * that resolver must be able to supply every member type.
 */
using MessagePack;
using System;

#pragma warning disable 168
#pragma warning disable 219
#pragma warning disable 414
#pragma warning disable 612
#pragma warning disable 618
#pragma warning disable 1591

#pragma warning disable 8981

#nullable disable
namespace MessagePack {
    using global::System;
    using Formatters = global::MessagePack.Formatters;

    /// <summary>
    /// Only one instance exists, exposed through Instance; the private constructor below keeps
    /// callers from making more.
    /// </summary>
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver {
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        private GeneratedMessagePackResolver() { }

        /// <summary>
        /// Never does a lookup after the first call per T; a type outside the three handled ones
        /// gives null here every time.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T>? GetFormatter<T>() {
            return FormatterCache<T>.Formatter;
        }

        private static class FormatterCache<T> {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T>? Formatter;

            /// <summary>
            /// The runtime runs this once per closed generic type, so the formatter is created a
            /// single time and shared by every later call, on any thread.
            /// </summary>
            static FormatterCache() {
                Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>?)GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
            }
        }

        private static class GeneratedMessagePackResolverGetFormatterHelper {
            /// <summary>
            /// Each index here must match a case in GetFormatter below; a type added here without a
            /// case falls into the default branch and gets null.
            /// </summary>
            private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(3) {
                { typeof(global::DalsaTec.Gaea.SwarmHost.SwarmMessageType), 0 },
                { typeof(global::DalsaTec.Gaea.SwarmHost.SwarmMessage), 1 },
                { typeof(global::DalsaTec.Gaea.SwarmHost.SwarmRequest), 2 }
            };

            /// <summary>
            /// For example, typeof(SwarmMessage) finds index 1 and returns a new
            /// SwarmMessageFormatter, while typeof(int) misses the dictionary and returns null.
            /// </summary>
            internal static object? GetFormatter(Type t) {
                if (lookup.TryGetValue(t, out var key)) {
                    switch (key) {
                        case 0: return new DalsaTec.Gaea.SwarmHost.SwarmMessageTypeFormatter();
                        case 1: return new DalsaTec.Gaea.SwarmHost.SwarmMessageFormatter();
                        case 2: return new DalsaTec.Gaea.SwarmHost.SwarmRequestFormatter();
                        default: return null;
                    }
                } else {
                    return null;
                }
            }
        }

        /// <summary>
        /// These nested classes follow the namespace path of the serialized types, so the
        /// unqualified DalsaTec.Gaea.SwarmHost names in the switch above bind to the formatters
        /// here, while the global:: prefix reaches the real types.
        /// </summary>
        internal class DalsaTec {
            internal class Gaea {
                internal class SwarmHost {
                    internal sealed class SwarmMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DalsaTec.Gaea.SwarmHost.SwarmMessage>
                    {
                        /// <summary>
                        /// Array positions are the wire format: 0 is Type, 1 is Text, 2 is
                        /// ExitCode; reordering them changes how existing payloads are read.
                        /// </summary>
                        public void Serialize(ref MessagePackWriter writer, global::DalsaTec.Gaea.SwarmHost.SwarmMessage? value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // A null message becomes nil, which Deserialize turns back into null.
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            writer.WriteArrayHeader(3);
                            formatterResolver.GetFormatterWithVerify<global::DalsaTec.Gaea.SwarmHost.SwarmMessageType>().Serialize(ref writer, value.Type, options);
                            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Text, options);
                            // The int is written in the shortest MessagePack integer form for its
                            // value, for example 0 takes one byte.
                            writer.Write(value.ExitCode);
                        }

                        public global::DalsaTec.Gaea.SwarmHost.SwarmMessage Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            // Raises the reader's nesting depth and throws once it passes the
                            // limit set in the options; the matching decrement comes after the
                            // loop.
                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // The array may hold fewer or more than three elements. With two,
                            // ExitCode keeps the value it got from the constructor; with five, the
                            // last two are skipped.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::DalsaTec.Gaea.SwarmHost.SwarmMessage();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.Type = formatterResolver.GetFormatterWithVerify<global::DalsaTec.Gaea.SwarmHost.SwarmMessageType>().Deserialize(ref reader, options);
                                        break;
                                    case 1:
                                        ____result.Text = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                                        break;
                                    case 2:
                                        // Throws if the stored integer does not fit in an int.
                                        ____result.ExitCode = reader.ReadInt32();
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            // Undoes the earlier DepthStep so that sibling values are not counted
                            // as nested; an exception before this point leaves the depth raised.
                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed class SwarmRequestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DalsaTec.Gaea.SwarmHost.SwarmRequest>
                    {
                        public void Serialize(ref MessagePackWriter writer, global::DalsaTec.Gaea.SwarmHost.SwarmRequest? value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (value == null)
                            {
                                writer.WriteNil();
                                return;
                            }

                            var formatterResolver = options.Resolver;
                            // The request is a one-element array holding only Arguments.
                            writer.WriteArrayHeader(1);
                            formatterResolver.GetFormatterWithVerify<string[]>().Serialize(ref writer, value.Arguments, options);
                        }

                        public global::DalsaTec.Gaea.SwarmHost.SwarmRequest Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            if (reader.TryReadNil())
                            {
                                return null!;
                            }

                            options.Security.DepthStep(ref reader);
                            var formatterResolver = options.Resolver;
                            // As with messages, a shorter array leaves Arguments at the value the
                            // constructor gave it, and extra elements are skipped.
                            var length = reader.ReadArrayHeader();
                            var ____result = new global::DalsaTec.Gaea.SwarmHost.SwarmRequest();

                            for (int i = 0; i < length; i++)
                            {
                                switch (i)
                                {
                                    case 0:
                                        ____result.Arguments = formatterResolver.GetFormatterWithVerify<string[]>().Deserialize(ref reader, options);
                                        break;
                                    default:
                                        reader.Skip();
                                        break;
                                }
                            }

                            reader.Depth--;
                            return ____result;
                        }
                    }

                    internal sealed class SwarmMessageTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DalsaTec.Gaea.SwarmHost.SwarmMessageType>
                    {
                        public void Serialize(ref MessagePackWriter writer, global::DalsaTec.Gaea.SwarmHost.SwarmMessageType value, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // The enum travels as its underlying value cast to byte, so only
                            // values from 0 to 255 round-trip unchanged.
                            writer.Write((byte)value);
                        }

                        public global::DalsaTec.Gaea.SwarmHost.SwarmMessageType Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
                        {
                            // Throws if the stored integer is outside the byte range; any byte
                            // value is cast to the enum, whether or not it names a member.
                            return (global::DalsaTec.Gaea.SwarmHost.SwarmMessageType)reader.ReadByte();
                        }
                    }
                }
            }
        }
    }
}

#pragma warning restore 168
#pragma warning restore 219
#pragma warning restore 414
#pragma warning restore 612
#pragma warning restore 618
#pragma warning restore 1591
