/*
 * Sends an existing file or directory to the recycle bin through a shell COM file-operation
 * object. Each public method checks that the path exists, creates the operation, sets its flags,
 * turns the path into a shell item with GetShellItem, queues one delete, runs it, and then
 * releases both COM objects. A blank or missing path returns without doing anything.
 */
namespace DalsaTec.Gaea.Engine.Services.IO;

using System.Runtime.InteropServices;

public static partial class RecycleBin
{
	private const uint FofSilent = 4;
	private const uint FofNoConfirmation = 0b10000;
	private const uint FofAllowUndo = 0b1000000;
	private const uint FofNoErrorUi = 0b10000000000;

	/// <summary>
	/// PreserveSig keeps the HRESULT as the int return value instead of throwing, so GetShellItem
	/// must check it.
	/// </summary>
	[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
	private static extern int SHCreateItemFromParsingName(
		[MarshalAs(UnmanagedType.LPWStr)] string path,
		IntPtr bindCtx,
		ref Guid riid,
		out IShellItemHandle item);

	/// <summary>
	/// The methods must stay in native vtable order, because with InterfaceIsIUnknown the runtime
	/// calls them by slot. Reordering, adding or removing one would make every later call reach the
	/// wrong native method.
	/// </summary>
	[ComImport]
	[Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellFileOperation
	{
		void Advise(IntPtr pfops, out uint pdwCookie);
		void Unadvise(uint dwCookie);
		void SetOperationFlags(uint dwOperationFlags);
		void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
		void SetProgressDialog(IntPtr popd);
		void SetProperties(IntPtr pproparray);
		void SetOwnerWindow(IntPtr hwndParent);
		void ApplyPropertiesToItem(IShellItemHandle psiItem);
		void ApplyPropertiesToItems(IntPtr punkItems);
		void RenameItem(IShellItemHandle psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IntPtr pfopsItem);
		void RenameItems(IntPtr pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
		void MoveItem(IShellItemHandle psiItem, IShellItemHandle psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, IntPtr pfopsItem);
		void MoveItems(IntPtr punkItems, IShellItemHandle psiDestinationFolder);
		void CopyItem(IShellItemHandle psiItem, IShellItemHandle psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszCopyName, IntPtr pfopsItem);
		void CopyItems(IntPtr punkItems, IShellItemHandle psiDestinationFolder);
		void DeleteItem(IShellItemHandle psiItem, IntPtr pfopsItem);
		void DeleteItems(IntPtr punkItems);
		void NewItem(IShellItemHandle psiDestinationFolder, uint dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName, [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, IntPtr pfopsItem);
		void PerformOperations();
		void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool pfAnyOperationsAborted);
	}

	public static void SendFile(string path)
	{
		// A directory path fails File.Exists, so it also returns here silently.
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

		var operation = (IShellFileOperation)new FileOperationCoClass();
		operation.SetOperationFlags((uint)ResourceArrays.GetInt32(147));

		var item = GetShellItem(path);
		// DeleteItem only queues the delete, and PerformOperations carries it out. The zero
		// argument means no per-item progress sink is attached.
		operation.DeleteItem(item, nint.Zero);
		operation.PerformOperations();

		_ = Marshal.ReleaseComObject(item);
		_ = Marshal.ReleaseComObject(operation);
	}

	public static void SendDirectory(string path)
	{
		// A file path fails Directory.Exists, so it returns here silently.
		if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;

		var operation = (IShellFileOperation)new FileOperationCoClass();
		operation.SetOperationFlags((uint)ResourceArrays.GetInt32(147));

		var item = GetShellItem(path);
		operation.DeleteItem(item, nint.Zero);
		operation.PerformOperations();

		_ = Marshal.ReleaseComObject(item);
		_ = Marshal.ReleaseComObject(operation);
	}

	private static IShellItemHandle GetShellItem(string path)
	{
		// The riid comes from the Guid attribute on IShellItemHandle, so the native call returns
		// that interface.
		var guid = typeof(IShellItemHandle).GUID;
		var hresult = SHCreateItemFromParsingName(path, nint.Zero, ref guid, out var item);

		// ThrowExceptionForHR throws only for negative (failing) HRESULTs.
		if (hresult != 0) Marshal.ThrowExceptionForHR(hresult);

		return item;
	}
}
