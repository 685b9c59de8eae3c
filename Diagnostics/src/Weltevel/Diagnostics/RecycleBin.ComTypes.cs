// The shell COM types RecycleBin.cs names (IShellItem, the FileOperation class); the rest of RecycleBin.
using System.Runtime.InteropServices;

namespace Weltevel.Diagnostics
{
    public static partial class RecycleBin
    {
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItem
        {
        }

        [ComImport, Guid("3AD05575-8857-4850-9277-11B85BDB8E09")]
        class FileOperation
        {
        }
    }
}
