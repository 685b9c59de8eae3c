// Stand-in for the SharedMemory package: an array of T shared between processes by name.
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;

namespace SharedMemory
{
    /// <summary>
    /// An array of <typeparamref name="T"/> that every process opening the same name sees. Named
    /// memory-mapped files are not supported by .NET on Linux, so the memory is a file in a shared
    /// temp folder keyed by the name. The creator owns the file and deletes it on dispose.
    /// </summary>
    public class SharedArray<T> : IDisposable where T : struct
    {
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "SharedMemory");

        private readonly string path;
        private readonly bool owner;
        private readonly int length;
        private MemoryMappedFile file;
        private MemoryMappedViewAccessor view;

        /// <summary>Creates the shared array <paramref name="name"/> of <paramref name="length"/> elements.</summary>
        public SharedArray(string name, int length) : this(name, length, true) { }

        /// <summary>Opens the existing shared array <paramref name="name"/>.</summary>
        public SharedArray(string name) : this(name, 0, false) { }

        private SharedArray(string name, int length, bool create)
        {
            Directory.CreateDirectory(Folder);
            path = Path.Combine(Folder, name);
            owner = create;
            var stream = new FileStream(path, create ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite,
                FileShare.ReadWrite | FileShare.Delete);
            if (create)
                stream.SetLength((long)length * Unsafe.SizeOf<T>());
            this.length = (int)(stream.Length / Unsafe.SizeOf<T>());
            file = MemoryMappedFile.CreateFromFile(stream, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            view = file.CreateViewAccessor();
        }

        /// <summary>Writes <paramref name="source"/> into the array from <paramref name="startIndex"/> on.</summary>
        public void Write(T[] source, int startIndex = 0)
        {
            view.WriteArray((long)startIndex * Unsafe.SizeOf<T>(), source, 0, source.Length);
        }

        /// <summary>Copies the whole array out.</summary>
        public T[] ToArray()
        {
            var result = new T[length];
            view.ReadArray(0, result, 0, length);
            return result;
        }

        /// <summary>Releases the mapping; the creator also removes the backing file.</summary>
        public void Close()
        {
            view?.Dispose();
            file?.Dispose();
            view = null;
            file = null;
            if (owner)
                File.Delete(path);
        }

        public void Dispose() => Close();
    }
}
