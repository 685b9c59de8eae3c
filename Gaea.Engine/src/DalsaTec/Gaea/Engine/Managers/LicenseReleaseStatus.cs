namespace DalsaTec.Gaea.Engine.Managers;

/// <summary>
/// Enum for describing the status of the license release process.
/// </summary>
internal enum LicenseReleaseStatus
{
    /// <summary>
    /// The lifetime limit was reached, and unlocking has failed.
    /// </summary>
    Failed = 0,

    /// <summary>
    /// The lifetime limit was reached, and unlocking has failed, and we had to remove the license from this device.
    /// </summary>
    FailedAndRemoved,

    /// <summary>
    /// The lifetime limit was not reached, or the unlocking succeeded.
    /// </summary>
    Succeeded,

    /// <summary>
    /// The lifetime limit was not reached, or the unlocking succeeded, and we had to remove the license from this device.
    /// </summary>
    SucceededAndRemoved,
    Error,
    InUse,
    Invalid,
    NotFound,
    Released,
    Success,
    Timeout,
}
