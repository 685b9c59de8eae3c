namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Idle is 0, so a default-initialised engine state reads as Idle.
/// </summary>
public enum EngineState
{
    /// <summary>
    /// Engine is just lying around, minding its business. Available to resume if suspended.
    /// </summary>
    Idle,
    /// <summary>
    /// An operation is running. Engine won't start another until it returns to Idle state.
    /// </summary>
    Working,
    /// <summary>
    /// Application has been suspended - login required. Resume won't work when working. 
    /// </summary>
    Suspended,
    Aborted,
    Building,
    Cancel,
    Idling,
    Processing,
    Ready,
    Stopped,
    Paused,
    Running,
    Busy,
    Loading,
    Locked,
    Reset,
    Run,
    Standby,
    Started,
    Loop,
    Session,
}
