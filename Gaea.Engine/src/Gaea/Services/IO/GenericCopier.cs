/*
 * Deep-copies an object graph by serializing it with BinaryFormatter into memory, deserializing it
 * back and casting the result to T; every object in the graph must be serializable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Gaea.Services.IO
{
    public static class GenericCopier<T>
    {
        public static T DeepCopy(object objectToCopy)
        {
            using var memoryStream = new MemoryStream();
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize(memoryStream, objectToCopy);
            memoryStream.Seek(0, SeekOrigin.Begin);
            return (T)binaryFormatter.Deserialize(memoryStream);
        }
    }
}
