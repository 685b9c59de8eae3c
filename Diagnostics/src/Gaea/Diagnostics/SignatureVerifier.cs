/*
 * Asks Windows, through a P/Invoke call to WinVerifyTrust in wintrust.dll, whether a file carries
 * a trusted signature. IsSignedAndTrusted wraps the path in a WINTRUST_FILE_INFO, copies that into
 * unmanaged memory owned by a WINTRUST_DATA, and passes the data with the action identifier in
 * WINTRUST_ACTION_GENERIC_VERIFY_V2. The only output is a true or false.
 */
using System.Runtime.InteropServices;

namespace Gaea.Diagnostics;

public static class SignatureVerifier
{
	private const uint TRUST_E_NOSIGNATURE                                  = 0x800B0100;
	private const uint TRUST_E_EXPLICIT_DISTRUST                            = 0x800B0111;
	private const uint TRUST_E_SUBJECT_NOT_TRUSTED                          = 0x800B0004;
	private const uint TRUST_E_PROVIDER_UNKNOWN                             = 0x800B0001;
	private const uint CERT_E_UNTRUSTEDROOT                                 = 0x800B0109;

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private class WINTRUST_FILE_INFO
	{
		/// <summary>
		/// CbStruct is computed from the marshalled size of this class, so the native side gets the
		/// size of the structure it reads; with sequential layout it must stay the first field.
		/// </summary>
		public uint CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
		public string FilePath;
		public IntPtr FileHandle = IntPtr.Zero;
		public IntPtr KnownSubject = IntPtr.Zero;

		public WINTRUST_FILE_INFO(string filePath)
		{
			FilePath = filePath;
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private class WINTRUST_DATA
	{
		public uint CbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
		public IntPtr PolicyCallbackData = IntPtr.Zero;
		public IntPtr SipClientData = IntPtr.Zero;
		public uint UiChoice = 2;
		public uint RevocationChecks = 0;
		public uint UnionChoice = 1;
		/// <summary>
		/// UnionFile points to the unmanaged copy of the file info made in the constructor, not to
		/// the managed object.
		/// </summary>
		public IntPtr UnionFile;

		public uint StateAction = 0;
		public IntPtr StateData = IntPtr.Zero;
		public string UrlReference = null;

		public uint ProviderFlags = 16;
		public uint UiContext = 0;

		public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
		{
			// A fresh block of the struct's marshalled size is allocated, so StructureToPtr is
			// called with fDeleteOld false, because the block holds no earlier structure to
			// release.
			UnionFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>(fileInfo));
			Marshal.StructureToPtr(fileInfo, UnionFile, false);
		}
		/// <summary>
		/// The block is only freed when the garbage collector finalizes this object, so its
		/// lifetime follows that of the WINTRUST_DATA instance.
		/// </summary>
		~WINTRUST_DATA()
		{
			if (UnionFile != IntPtr.Zero)
			{
				Marshal.DestroyStructure<WINTRUST_FILE_INFO>(UnionFile);
				Marshal.FreeCoTaskMem(UnionFile);
			}
		}
	}
	private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2          = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
	[DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern uint   WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);
	/// <summary>
	/// Only a result of 0 counts as trusted; every non-zero code, such as no signature or an
	/// untrusted root, gives false.
	/// </summary>
	public static bool IsSignedAndTrusted(string filePath)
	{
		WINTRUST_FILE_INFO fileInfo = new(filePath);
		WINTRUST_DATA trustData = new(fileInfo);

		uint result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, trustData);
		return result == 0;
	}
}
