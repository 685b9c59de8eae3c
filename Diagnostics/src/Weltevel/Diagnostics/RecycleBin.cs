/*
 * Sends one file or folder to the Windows recycle bin through the shell's IFileOperation COM
 * interface instead of deleting it outright. Each public method checks that the path exists and
 * creates a FileOperation object. It then sets flags for an undoable, silent, unconfirmed delete,
 * turns the path into an IShellItem through CreateShellItem, queues and runs the delete, and
 * releases both COM objects. No state is shared between calls, because each call builds and
 * discards its own operation object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Weltevel.Diagnostics
{
    public static partial class RecycleBin
    {
        // Main operations flags
        const uint FOF_SILENT = 0x00000004;
        const uint FOF_NOCONFIRMATION = 0x00000010;
        /// <summary>
        /// FOF_ALLOWUNDO is the flag that makes a delete go to the recycle bin rather than remove
        /// the item permanently; the four values are OR-ed into one mask.
        /// </summary>
        const uint FOF_ALLOWUNDO = 0x00000040;
        const uint FOF_NOERRORUI = 0x00000400;

        /// <summary>
        /// Builds a shell item for the interface whose GUID is passed in riid and reports failure
        /// as an HRESULT return value rather than by throwing.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHCreateItemFromParsingName(
            string pszPath,
            IntPtr pbc,
            ref Guid riid,
            out IShellItem ppv);

        public static void SendFile(string path)
        {
            // Blank or missing paths return quietly, so the caller gets no sign that nothing was
            // recycled; a folder path also fails File.Exists and is ignored here.
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!File.Exists(path))
                return;

            var fileOperation = (IFileOperation)new FileOperation();

            // Configure flags
            fileOperation.SetOperationFlags(
                FOF_ALLOWUNDO |      // Allow Ctrl+Z undo
                FOF_NOERRORUI |      // Silent errors
                FOF_NOCONFIRMATION | // No confirmation dialog
                FOF_SILENT);         // Silent mode

            IShellItem item = CreateShellItem(path);
            // DeleteItem only queues the item; nothing moves until PerformOperations runs.
            fileOperation.DeleteItem(item, IntPtr.Zero);
            // The interface methods are not marked PreserveSig, so a failing HRESULT from this
            // call is thrown as an exception.
            fileOperation.PerformOperations();

            // Releases the COM wrappers now instead of waiting for garbage collection; neither
            // object is used after this point.
            Marshal.ReleaseComObject(item);
            Marshal.ReleaseComObject(fileOperation);
        }

        /// <summary>
        /// Follows the same steps as SendFile but checks Directory.Exists, and the shell recycles
        /// the folder together with its contents as a single item.
        /// </summary>
        public static void SendDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (!Directory.Exists(path))
                return;

            var fileOperation = (IFileOperation)new FileOperation();
            fileOperation.SetOperationFlags(
                FOF_ALLOWUNDO |
                FOF_NOERRORUI |
                FOF_NOCONFIRMATION |
                FOF_SILENT);

            IShellItem item = CreateShellItem(path);
            fileOperation.DeleteItem(item, IntPtr.Zero);
            fileOperation.PerformOperations();

            Marshal.ReleaseComObject(item);
            Marshal.ReleaseComObject(fileOperation);
        }

        static IShellItem CreateShellItem(string path)
        {
            // The GUID comes from the ComImport attribute on IShellItem, so the returned pointer
            // is typed for that interface.
            Guid guid = typeof(IShellItem).GUID;
            int hr = SHCreateItemFromParsingName(path, IntPtr.Zero, ref guid, out IShellItem item);
            // A failing HRESULT, for example for a path the shell cannot parse, is turned into an
            // exception by ThrowExceptionForHR.
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);
            return item;
        }

        // COM interfaces
        [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IFileOperation
        {
            /// <summary>
            /// Methods are declared in the native vtable order; moving or removing one shifts every
            /// slot after it, so calls reach the wrong native method, including calls to the
            /// methods this class uses.
            /// </summary>
            void Advise(IntPtr pfops, out uint pdwCookie);
            void Unadvise(uint dwCookie);
            void SetOperationFlags(uint dwOperationFlags);
            void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
            void SetProgressDialog(IntPtr popd);
            void SetProperties(IntPtr pproparray);
            void SetOwnerWindow(IntPtr hwndOwner);
            void ApplyPropertiesToItem(IShellItem psiItem);
            void ApplyPropertiesToItems(IntPtr punkItems);
            void RenameItem(IShellItem psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName,
                            IntPtr pfopsItem);
            void RenameItems(IntPtr pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
            void MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder,
                          [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IntPtr pfopsItem);
            void MoveItems(IntPtr punkItems, IShellItem psiDestinationFolder);
            void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder,
                          [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IntPtr pfopsItem);
            void CopyItems(IntPtr punkItems, IShellItem psiDestinationFolder);
            /// <summary>
            /// pfopsItem is passed as zero by both callers, so no per-item progress sink is
            /// attached.
            /// </summary>
            void DeleteItem(IShellItem psiItem, IntPtr pfopsItem);
            void DeleteItems(IntPtr punkItems);
            void NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes,
                         [MarshalAs(UnmanagedType.LPWStr)] string pszName,
                         [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName,
                         IntPtr pfopsItem);
            void PerformOperations();
            void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool pfAnyOperationsAborted);
        }
    }
}
