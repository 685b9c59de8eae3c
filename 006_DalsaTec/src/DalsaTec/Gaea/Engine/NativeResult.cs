namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Success is 0, and every other value reports a cancellation or an error.
/// </summary>
public enum NativeResult
{
    Success,
    Cancelled,
    InsufficientDeviceMemory,
    DeviceMemoryAllocationFailed,
    BackendError,
    UndefinedError
}
