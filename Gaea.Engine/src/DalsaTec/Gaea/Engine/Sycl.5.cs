/*
 * Wraps a loaded native library in a SafeHandle. A load that throws is logged and leaves the
 * handle at zero, so IsInvalid reports the failure instead of the constructor throwing. Release
 * calls NativeLibrary.Free.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
	private class NativeLibraryHandle : SafeHandle
	{
		public NativeLibraryHandle(string path) : base(IntPtr.Zero, true)
		{
			try
			{
				Log.Verbose("Loading " + path);

				handle = NativeLibrary.Load(path);

				Log.Verbose("OK");
			}
			catch (Exception exception)
			{
				Log.Warning(exception, "Failed to load interoperability library {Path}", path);
			}
		}

		public override bool IsInvalid => handle == IntPtr.Zero;

		protected override bool ReleaseHandle()
		{
			NativeLibrary.Free(handle);
			return true;
		}
	}
}
