using System.Runtime.InteropServices;
using System.Text;

namespace A;
internal class RGA
{
    /// <summary>
    /// Sequential layout with six pointer-sized fields lets this class marshal as a native
    /// structure. That is 48 bytes in a 64-bit process and 24 in a 32-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class UDA
    {
        internal nint C;

        internal nint S;

        internal nint E;

        internal nint M;

        internal nint I;

        internal nint D;
    }

    internal delegate void BDA([MarshalAs(UnmanagedType.LPStr)] string lpOutputString);

    internal delegate int FDA(nint ProcessHandle, int ProcessInformationClass, out uint debugPort, uint ProcessInformationLength, out uint ReturnLength);

    /// <summary>
    /// If a managed LDA is passed as a callback, it must stay referenced until the native call
    /// returns, or it may be collected.
    /// </summary>
    internal delegate int JDA(LDA lpEnumFunc, nint lParam);

    internal delegate int LDA(nint wnd, nint lParam);

    internal delegate int NDA();

    internal delegate int ODA(nint ProcessHandle, int ProcessInformationClass, UDA ProcessInformation, uint ProcessInformationLength, out uint ReturnLength);

    /// <summary>
    /// The shape matches CheckRemoteDebuggerPresent, writing a Win32 BOOL into pbDebuggerPresent.
    /// </summary>
    internal delegate int WDA(nint hProcess, ref int pbDebuggerPresent);

    internal static uint C;

    internal static uint S;

    internal static int E;

    private static bool M;

    [DllImport("kernel32.dll", EntryPoint = "SetLastError", ExactSpelling = true)]
    internal static extern void I(uint C);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", ExactSpelling = true)]
    internal static extern int D(nint C);

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", ExactSpelling = true)]
    internal static extern nint U(uint C, int S, uint E);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcessId", ExactSpelling = true)]
    internal static extern uint O();

    /// <summary>
    /// With CharSet.Auto this binds to LoadLibraryW. SetLastError = true keeps the error code
    /// readable through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true, CharSet = CharSet.Auto)]
    internal static extern nint N(string C);

    /// <summary>
    /// Each GetProcAddress overload returns a different delegate type, so the marshaller wraps the
    /// export in that signature. A missing export yields null.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern ODA W(nint C, string S);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern FDA J(nint C, string S);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern WDA RC(nint C, string S);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern NDA CC(nint C, string S);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern BDA SC(nint C, string S);

    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern JDA EC(nint C, string S);

    /// <summary>
    /// E is the StringBuilder capacity, including the terminating null. The call returns the number
    /// of characters copied, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Auto)]
    internal static extern int TC(nint C, StringBuilder S, int E);

    /// <summary>
    /// AC has the LDA signature of (window, lParam) returning int.
    /// </summary>
    private static int AC(nint C, nint S)
    {
        return NDI.C.Invoke(C, S);
    }

    internal static string ZC(nint C)
    {
        return BDI.C.Invoke(C);
    }

    internal static void MC()
    {
        WDI.C.Invoke();
    }

    internal static bool PC()
    {
        return LDI.C.Invoke();
    }
}
