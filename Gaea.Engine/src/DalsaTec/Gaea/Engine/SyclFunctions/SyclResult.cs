// How the SyclFunctions wrappers read a kernel's NativeResult.
namespace DalsaTec.Gaea.Engine.SyclFunctions;

internal static class SyclResult
{
    /// <summary>
    /// Success, and the results that report the work done on the CPU fallback device.
    /// </summary>
    internal static bool Succeeded(NativeResult result) => result is NativeResult.Success or NativeResult.CPU_FALLBACK_SUCCESS
        or NativeResult.ALL_GPUS_FAILED_CPU_FALLBACK_USED or NativeResult.WARNING_VALIDATION_CPU_FALLBACK_USED;

    /// <summary>
    /// A kernel that did not succeed fails the node that called it.
    /// </summary>
    internal static void Check(NativeResult result, string kernel)
    {
        if (!Succeeded(result))
            throw new NodeFailedException($"{kernel} failed on the compute device: {result}");
    }
}
