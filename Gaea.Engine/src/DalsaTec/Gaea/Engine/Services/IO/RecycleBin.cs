/*
 * Sends a file or folder to the Windows recycle bin through the shell's file-operation COM
 * interface, with no prompt and no visible UI. Each public method checks that the path exists and
 * turns the path into a shell item. It then queues a delete on a new operation object, runs it
 * with PerformOperations and releases both COM objects. A nonexistent path is ignored silently. A
 * path the shell cannot parse raises an exception.
 */
using System.Runtime.InteropServices;

namespace DalsaTec.Gaea.Engine.Services.IO;

public static partial class RecycleBin
{
    /// <summary>
    /// The native call returns an HRESULT instead of throwing, so the caller must check it. riid
    /// picks the interface the returned item is marshaled as.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName")]
    private static extern int SHCreateItemFromParsingName(
        string path,
        nint pbc,
        ref Guid riid,
        out IParsedShellItem shellItem);

    /// <summary>
    /// These are standard shell operation flags ORed into 0x0454. Allow-undo makes the delete go to
    /// the recycle bin instead of erasing the item. The other three suppress the confirmation
    /// prompt, the progress UI and the error dialogs.
    /// </summary>
    private const uint FOF_ALLOWUNDO = 0x0004;
    private const uint FOF_NOCONFIRMATION = 0x0010;
    private const uint FOF_SILENT = 0x0040;
    private const uint FOF_NOERRORUI = 0x0400;

    public static void SendFile(string path)
    {
        // File.Exists is false for folders, so a directory path also returns here without doing
        // anything.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        var fileOp = (IShellFileOperation)new ShellFileOperation();
        fileOp.SetOperationFlags(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);

        var item = SHCreateItem(path);
        // DeleteItem only queues the delete. Nothing touches the disk until PerformOperations
        // runs.
        fileOp.DeleteItem(item, nint.Zero);
        fileOp.PerformOperations();

        Marshal.ReleaseComObject(item);
        Marshal.ReleaseComObject(fileOp);
    }

    public static void SendDirectory(string path)
    {
        // Apart from this Directory.Exists check, the flow matches SendFile, so a plain file path
        // returns without action.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        var fileOp = (IShellFileOperation)new ShellFileOperation();
        fileOp.SetOperationFlags(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);

        var item = SHCreateItem(path);
        fileOp.DeleteItem(item, nint.Zero);
        fileOp.PerformOperations();

        Marshal.ReleaseComObject(item);
        Marshal.ReleaseComObject(fileOp);
    }

    // Convert the managed path to a shell item via SHCreateItemFromParsingName.
    private static IParsedShellItem SHCreateItem(string path)
    {
        // The interface's Guid attribute supplies the IID that asks the shell for that interface.
        var riid = typeof(IParsedShellItem).GUID;
        var hr = SHCreateItemFromParsingName(path, nint.Zero, ref riid, out var item);
        // ThrowExceptionForHR throws only for failure codes, so an unparseable path surfaces as an
        // exception rather than a null item.
        if (hr != 0) 
            Marshal.ThrowExceptionForHR(hr);
        
        return item;
    }

    /// <summary>
    /// In an IUnknown-based COM import, the order of the members must match the native vtable
    /// slots. The unused members must stay declared and in place, because removing or reordering
    /// them would send DeleteItem and PerformOperations to the wrong slots.
    /// </summary>
    [ComImport]
    [Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFileOperation
    {
        void Advise(nint pfops, out uint pdwCookie);
        void Unadvise(uint dwCookie);
        void SetOperationFlags(uint dwOperationFlags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
        void SetProgressDialog(nint popd);
        void SetProperties(nint pproparray);
        void SetOwnerWindow(nint hwndOwner);
        void ApplyPropertiesToItem(IParsedShellItem psiItem);
        void ApplyPropertiesToItems(nint punkItems);
        void RenameItem(IParsedShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, nint pfopsItem);
        void RenameItems(nint pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
        void MoveItem(IParsedShellItem psiItem, IParsedShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, nint pfopsItem);
        void MoveItems(nint punkItems, IParsedShellItem psiDestinationFolder);
        void CopyItem(IParsedShellItem psiItem, IParsedShellItem psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszCopyName, nint pfopsItem);
        void CopyItems(nint punkItems, IParsedShellItem psiDestinationFolder);
        void DeleteItem(IParsedShellItem psiItem, nint pfopsItem);
        void DeleteItems(nint punkItems);
        void NewItem(IParsedShellItem psiDestinationFolder, uint dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName, [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, nint pfopsItem);
        void PerformOperations();
        void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool pfAnyOperationsAborted);
    }
}
