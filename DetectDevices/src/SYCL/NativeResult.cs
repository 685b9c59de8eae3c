namespace DalsaTec.DetectDevices.SYCL;

public enum NativeResult
{
    /// <summary>
    /// The values are not in numeric order; 2 is declared last, so explicit numbers matter and are
    /// not just positions.
    /// </summary>
    Success = 0,
    Cancelled = 1,
    UndefinedError = 3,
    // ReSharper disable once InconsistentNaming
    InsufficientDeviceMemory = 2
}
