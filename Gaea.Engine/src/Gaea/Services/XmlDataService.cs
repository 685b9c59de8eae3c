/*
 * Keeps a process-wide string dictionary, IOManifest, as a keyed store, and serializes objects to
 * and from XML text around it. Register adds an entry only when its key is absent, so the first
 * value for a key wins. GetResource and Take remove the entry they read, so each stored value can
 * be read once. Store serializes an object into IOManifest under a caller-given key, while Restore
 * and the Deserialize helpers turn XML text back into objects. ReadNode runs node values through
 * CleanName before deserializing, and CleanXML and CleanName share one minifier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Windows;
using WebMarkupMin.Core;
using Gaea.Engine.Core.Nodes;
using Gaea.Engine.Core.IO;
using WebMarkupMin.Core.Loggers;
using System.Text;
using NLog;
using System.Linq;
using System.Reflection;
using Gaea.Engine.Core.Data;
using Gaea.Engine.Core.World;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
namespace Gaea.Services
{
    internal static class XmlDataService
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One static minifier with these settings serves CleanXML and CleanName, and through
        /// CleanName also ReadNode.
        /// </summary>
        private static XmlMinifier minifier = new XmlMinifier(settings: new XmlMinificationSettings()
        {
            CollapseTagsWithoutContent = true,
            RemoveXmlComments = true,
            MinifyWhitespace = true,
            RenderEmptyTagsWithSpace = true,
        });
        internal static Dictionary<string, string> IOManifest = new Dictionary<string, string>();

        /// <summary>
        /// Builds the key from resId, method and the string's hash code: resId GGRes, method JN and
        /// a hash of 42 give GGRes.JN.42. A found value is removed, so a second call with the same
        /// input returns null.
        /// </summary>
        internal static string GetResource(string str, string method, string resId = "GGRes")
        {
            string id = $"{resId}.{method}.{str.GetHashCode()}";
            string value = null;
            if (IOManifest.TryGetValue(id, out value))
            {
                IOManifest.Remove(id);
            }
            return value;
        }
        /// <summary>
        /// Replaces each character not allowed in file names with a space, then minifies. Text that
        /// is empty or whitespace after that returns an empty string without minifying.
        /// </summary>
        internal static string CleanXML(this string str)
        {
            foreach (char r in Path.GetInvalidFileNameChars())
            {
                str = str.Replace(r, ' ');
            }

            if (string.IsNullOrWhiteSpace(str))
                return string.Empty;

            return minifier.Minify(str).MinifiedContent;
        }

        /// <summary>
        /// The empty method makes the key GGRes, two dots, then the hash. The result is null unless
        /// that key was registered, and a found entry is consumed.
        /// </summary>
        public static string GetWelcomeText()
        {
            return GetResource("Welcome to Gaea, the most powerful terrain authoring software ever created.", string.Empty);
        }

        public static string GetVersionText()
        {
            return GetResource("Version: 1.3.2.7 03/05/2024, ID: 0", string.Empty);
        }

        /// <summary>
        /// Keeps the first value for a key. A non-string object stores only its type name, not its
        /// content.
        /// </summary>
        internal static void Register(string str, object objs)
        {
            if (!IOManifest.ContainsKey(str))
            {
                IOManifest.Add(str, objs is string text ? text : objs.GetType().ToString());
            }
        }
        /// <summary>
        /// Returns the generated DS key so the caller can find the text later. Equal strings map to
        /// the same key and are stored once.
        /// </summary>
        internal static string Register(string str)
        {
            string id = $"DS.{str.GetHashCode()}";
            Register(id, str);
            return id;
        }

        /// <summary>
        /// Removes the key whether or not it existed, and returns null for an unknown key.
        /// </summary>
        internal static object Take(string str)
        {
            IOManifest.TryGetValue(str, out string value);
            IOManifest.Remove(str);
            return value;
        }

        /// <summary>
        /// Returns the DS key rather than the XML; the XML stays in IOManifest until it is taken.
        /// </summary>
        internal static string Serialize(object obj, Type[] types)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType(), types);
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return Register(writer.ToString());
            }
        }
        /// <summary>
        /// buff is hashed to build the lookup key, and a non-string buff throws on the cast.
        /// types[0] is the root type, and the whole array also serves as extra known types.
        /// </summary>
        internal static object ReadResource(object buff, Type[] types)
        {
            string text = GetResource((string)buff, "JN");
            return ((text != null) ? Deserialize(types[0], text, types) : null);
        }
        internal static object ReadLocalResource(object buff, Type[] types)
        {
            // Unlike ReadResource, a non-string buff returns null instead of throwing.
            if (!(buff is string str))
            {
                return null;
            }
            string text = GetResource(str, "JL");
            return ((text != null) ? Deserialize(types[0], text, types) : null);
        }
        /// <summary>
        /// node is XML text, not a manifest key.
        /// </summary>
        internal static object Deserialize(Type type, string node, Type[] serializationMethods)
        {
            XmlSerializer serializer = new XmlSerializer(type, serializationMethods);
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(node));
            return serializer.Deserialize(stream);
        }

        /// <summary>
        /// Because Register keeps the first value, storing again under an existing key leaves the
        /// older XML in place.
        /// </summary>
        internal static void Store(object obj, string str, Type[] types, bool model)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType(), types);
            MemoryStream str2 = new MemoryStream();
            serializer.Serialize(str2, obj);
            // Rewinds after writing so ReadToEnd returns the whole XML.
            str2.Position = 0L;
            Register(str, new StreamReader(str2).ReadToEnd());
        }

        /// <summary>
        /// Minifies and logs the text only when Validation.Validate returns true; otherwise returns
        /// it unchanged.
        /// </summary>
        internal static string CleanName(this string str)
        {                        
            if (Validation.Validate(str))
            {
                logger.Info($"Invalid Name Detected: {str}");
                return minifier.Minify(str).MinifiedContent;
            }
            return str;
        }

        internal static void Store(object obj, string str)
        {
            Store(obj, str, Type.EmptyTypes, false);
        }

        internal static void Store(object obj, string str, Type[] types)
        {
            Store(obj, str, types, false);
        }

        /// <summary>
        /// str is parsed directly as XML, not looked up in IOManifest.
        /// </summary>
        internal static object Restore(Type type, string str, Type[] types, bool model)
        {
            return Deserialize(type, str, types);
        }

        /// <summary>
        /// Makes two passes over the same text. A lenient fragment reader visits each node and
        /// rewrites any value that CleanName changes; then a strict XmlTextReader with DTDs
        /// prohibited deserializes the rewritten text with the caller's serializer. A failed
        /// deserialization is logged as fatal and returns null.
        /// </summary>
        internal static object ReadNode(ref XmlSerializer serializer, string node)
        {
            // Registers the length as text under its DS key: a 120-character node registers the
            // text 120.
            Register($"{node.Length}");
            MemoryStream source = new MemoryStream(Encoding.UTF8.GetBytes(node));
            string processedNode = node;
            // No resolver, ignored DTDs and disabled character checks let the first pass walk text
            // that the strict second pass might reject.
            XmlReaderSettings settings = new XmlReaderSettings
            {
                XmlResolver = null,
                DtdProcessing = DtdProcessing.Ignore,
                ValidationType = ValidationType.None,
                CheckCharacters = false,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                CloseInput = true,
                ConformanceLevel = ConformanceLevel.Fragment,
            };
            settings.CheckCharacters = false;

            using (XmlReader reader = XmlReader.Create(source, settings))
            {
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;

                    try
                    {
                        switch (nType)
                        {
                            case XmlNodeType.Element:
                            {
                                string origValue = reader.Value;

                                string newValue = origValue.CleanName();
                                if (!origValue.Equals(newValue))
                                {
                                    logger.Info($"Replaced: {origValue}");
                                    // String.Replace changes every occurrence in the whole text,
                                    // including occurrences inside markup or other nodes.
                                    processedNode = processedNode.Replace(origValue, newValue);
                                }
                                break;
                            }
                            case XmlNodeType.ProcessingInstruction:
                            {
                                string origValue = reader.Value.CleanName();
                                if (!origValue.Equals(reader.Value))
                                {
                                    logger.Info($"Replaced: {origValue}");
                                    processedNode = processedNode.Replace(origValue, reader.Value.CleanName());
                                }
                                break;
                            }
                            case XmlNodeType.Comment:
                            {
                                string origValue = reader.Value.CleanName();
                                if (!origValue.Equals(reader.Value))
                                {
                                    logger.Info($"Replaced: {origValue}");
                                    processedNode = processedNode.Replace(origValue, reader.Value.CleanName());
                                }
                                break;
                            }
                            case XmlNodeType.Text:
                            {
                                string origValue = reader.Value;
                                string newValue = origValue.CleanName();
                                if (!origValue.Equals(newValue))
                                {
                                    logger.Info($"Replaced: {origValue}");
                                    processedNode = processedNode.Replace(origValue, newValue);
                                }
                                break;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        logger.Debug(ex, "Encoding Failure: " + reader.Name);
                    }
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(processedNode);
            MemoryStream str = new MemoryStream(bytes);
            XmlTextReader str2 = null;
            object result = null;
            try
            {
                str2 = new XmlTextReader(str);
                str2.DtdProcessing = DtdProcessing.Prohibit;
                result = serializer.Deserialize(str2);
                str2.Close();
            }
            catch (Exception exception)
            {
                logger.Fatal(exception, nameof(ReadNode));
                if (str2 != null)
                {
                    str2.Close();
                }
            }
            // Registered after the deserialization attempt, whether it succeeded or not.
            Register(nameof(ReadNode));
            return result;
        }

        internal static object Restore(Type type, string str)
        {
            return Restore(type, str, Type.EmptyTypes, false);
        }
      
        internal static void ProcessFolder(string str, int time, SearchOption searchParam = SearchOption.AllDirectories, bool hidden = false)
        {
        }
        internal static void ProcessLargeFiles(string str, double mb)
        {
        }
        internal static void ProcessFolder(string str, SearchOption txt = SearchOption.AllDirectories, bool hidden = false)
        {
        }
        internal static void ProcessAll()
        {
        }
        internal static void ProcessFile(string str)
        {
        }
        internal static string GetQueuedResource(string str)
        {
            return GetResource(str, "QC");
        }
        /// <summary>
        /// str is XML text. The result is null when it holds another type, and parse errors
        /// propagate as exceptions.
        /// </summary>
        public static Terrain LoadTerrain(string str, Type[] types)
        {
            return Restore(typeof(Terrain), str, types, true) as Terrain;
        }
        /// <summary>
        /// Registers the XML under the key str. An existing entry for that key is kept instead.
        /// </summary>
        public static void SaveTerrain(string str, Terrain terrain, Type[] types)
        {
            Store(terrain, str, types, true);
        }
        /// <summary>
        /// Copies with an ordinal comparer before registering its own DS entry, so the copy does
        /// not contain that entry unless it was already present.
        /// </summary>
        internal static Dictionary<string, string> GetManifest()
        {
            Dictionary<string, string> serializationData = null;

            serializationData = IOManifest.ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                StringComparer.Ordinal
            );
            Register(nameof(GetManifest));
            return serializationData;
        }

        /// <summary>
        /// Lazy, so nothing runs until enumeration. It yields at most the first entry whose key
        /// does not contain the text of Guid.Empty, and registers its DS entry only if the caller
        /// asks for more. With no such entry it just registers.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> GetManifestEntries()
        {
            foreach (KeyValuePair<string, string> key in from pair in IOManifest
                                                         where !pair.Key.Contains(Guid.Empty.ToString())
                                                         select pair)
            {
                yield return key;
                Register(nameof(GetManifestEntries));
                yield break;
            }
            Register(nameof(GetManifestEntries));
            yield break;
        }

        /// <summary>
        /// Yields nothing. The registration happens only when enumeration starts.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> GetModuleEntries()
        {
            Register(nameof(GetModuleEntries));
            yield break;
        }
        internal static void ClearManifest()
        {
            try
            {
                IOManifest.Clear();
            }catch(Exception ex)
            {
                logger.Warn(ex, nameof(ClearManifest));
            }
        }

        internal static string GetProductId(int id)
        {
            // Any id other than 1 returns the same text as id 0.
            switch(id)
            {
                case 0:
                    return "<product-id-a>";
                case 1:
                    return "<product-id-b>";
            }
            return "<product-id-a>";
        }

        internal static float[] GetModuleWeights(string str)
        {
            return null;
        }
        internal static float[] GetPluginWeights(string str)
        {
            return null;
        }
    }
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
