/*
 * Checks a file's Authenticode signature through the Windows WinVerifyTrust call.
 * IsSignedAndTrusted wraps the path in a file-info block and copies that block into unmanaged
 * memory owned by a WINTRUST_DATA instance. It then passes that data with the generic verify
 * action and treats a zero result as success.
 */
using System;
using System.Runtime.InteropServices;


namespace Gaea.Diagnostics
{
    public static class SignatureVerifier
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
        private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
        private const uint TRUST_E_SUBJECT_NOT_TRUSTED = 0x800B0004;
        private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
        private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, WINTRUST_DATA data);

        /// <summary>
        /// Laid out sequentially with Unicode strings so the marshaller matches the native
        /// structure; Size holds the structure's own byte count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_FILE_INFO
        {
            public uint Size = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string? FilePath;
            public IntPtr FileHandle = IntPtr.Zero;
            public IntPtr KnownSubject = IntPtr.Zero;

            public WINTRUST_FILE_INFO(string? filePath)
            {
                FilePath = filePath;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WINTRUST_DATA
        {
            public uint Size = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr PolicyCallbackData = IntPtr.Zero;
            public IntPtr SipClientData = IntPtr.Zero;
            public uint UiChoice = 2;
            public uint RevocationChecks = 0;
            public uint UnionChoice = 1;
            public IntPtr FileInfoPointer;
            public uint StateAction = 0;
            public IntPtr StateData = IntPtr.Zero;
            public string? UrlReference = null;
            public uint ProvFlags = 0x00000010;
            public uint UiContext = 0;

            public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
            {
                // The file info is copied into task-allocator memory, and its FilePath string is
                // marshalled into a separate native allocation that the copied block points to.
                FileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(fileInfo));
                Marshal.StructureToPtr(fileInfo, FileInfoPointer, false);
            }

            /// <summary>
            /// The finalizer releases both: DestroyStructure frees the native FilePath string, then
            /// FreeCoTaskMem frees the block itself, only when the garbage collector finalizes the
            /// instance.
            /// </summary>
            ~WINTRUST_DATA()
            {
                if (FileInfoPointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(FileInfoPointer, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeCoTaskMem(FileInfoPointer);
                }
            }
        }

        public static bool IsSignedAndTrusted(string filePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO(filePath);
            var winTrustData = new WINTRUST_DATA(fileInfo);

            var result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, winTrustData);

            // Any nonzero status, such as a missing signature or an untrusted root, yields false.
            return result == 0;
        }
    }
}
