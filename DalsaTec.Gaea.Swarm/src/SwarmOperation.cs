namespace DalsaTec.Gaea.Swarm;

/// <summary>
/// What a Swarm request does: build the project, analyze it (Statistics), check it against a budget
/// (Preflight), build it with a diagnostic report (Profile), or compare two Profile reports.
/// </summary>
public enum SwarmOperation
{
    Build,
    Statistics,
    Preflight,
    Profile,
    Compare,
}
