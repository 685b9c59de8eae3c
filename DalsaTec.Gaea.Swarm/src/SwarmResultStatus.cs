namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// Represents the terminal status of a Swarm execution.
/// </summary>
public enum SwarmResultStatus
{
    Success,
    Cancelled,
    Failed,
    LicenseInsufficient,
    InvalidSpecification,
    GateFailed,
    RegressionDetected,
}
