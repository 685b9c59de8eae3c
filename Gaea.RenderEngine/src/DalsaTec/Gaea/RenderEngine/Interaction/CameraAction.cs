namespace DalsaTec.Gaea.RenderEngine.Interaction;

/// <summary>
/// Identifies which camera manipulation is currently active.
/// Used by projection-layer cursor logic to select the right system cursor.
/// </summary>
public enum CameraAction
{
    /// <summary>
    /// None means idle; the other values pick a cursor while manipulating.
    /// </summary>
    None,
    Rotate,
    Pan,
    Zoom,
    Move,
    MoveVertical,
}
