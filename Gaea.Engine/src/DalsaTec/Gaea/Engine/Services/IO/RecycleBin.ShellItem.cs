using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.Services.IO;

public static partial class RecycleBin
{
    /// <summary>
    /// The shell item (IShellItem) that SHCreateItemFromParsingName returns and the file operation takes;
    /// it is only passed through, never called.
    /// </summary>
    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IParsedShellItem
    {
    }

    /// <summary>The shell's FileOperation object (CLSID_FileOperation), used through IShellFileOperation.</summary>
    [ComImport]
    [Guid("3AD05575-8857-4850-9277-11B85BDB8E09")]
    private class ShellFileOperation
    {
    }
}
