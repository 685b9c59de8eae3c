/*
 * Boundary and preview-request modes for construction in the GodMode editor.
 */
namespace DalsaTec.Gaea.Editors.GodMode;

public enum ConstructionBoundaryMode
{
    None,
    Footprint,
    Mask,
    Contribution
}

public enum ConstructionPreviewRequest
{
    Interactive,
    Final
}
