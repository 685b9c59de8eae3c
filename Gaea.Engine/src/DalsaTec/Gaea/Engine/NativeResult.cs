/*
 * Native result codes: Success is 0 and UndefinedError 5, the upper-case members take 6 to 10, and
 * UnsupportedResolution is 11.
 */
namespace DalsaTec.Gaea.Engine;

public enum NativeResult
{
    Success,
    Cancelled,
    InsufficientDeviceMemory,
    DeviceMemoryAllocationFailed,
    BackendError,
    UndefinedError,
    ALL_GPUS_FAILED_CPU_FALLBACK_USED,
    CPU_FALLBACK_SUCCESS,
    ERR_CPP_CORE_UNHANDLED_EXCEPTION,
    ERR_INVALID_RESOURCE,
    WARNING_VALIDATION_CPU_FALLBACK_USED,
    UnsupportedResolution,
}
