/*
 * Wraps a native SYCL queue in a SafeHandle: the constructor creates it through the bridge's
 * CreateSyclQueue export, and ReleaseHandle destroys it through DestroySyclQueue on the same
 * bridge.
 */
using System.Runtime.InteropServices;
using DalsaTec.Gaea.Engine;

namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
	private class SyclQueueHandle : SafeHandle
	{
		private readonly NativeBridge _wrapper;

		public SyclQueueHandle(NativeBridge i, string deviceId) : base(IntPtr.Zero, true)
		{
			_wrapper = i;
			handle = i.Exports.CreateSyclQueue!(deviceId, InteropBridge.defaultInteropBridge);
		}

		public override bool IsInvalid => handle == IntPtr.Zero;

		protected override bool ReleaseHandle()
		{
			_wrapper.Exports.DestroySyclQueue!(handle);
			return true;
		}
	}
}
