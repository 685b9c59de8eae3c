/*
 * How a load is carried out, from Normal at 0, the default, to Template at 12; None is 10, not 0.
 */
namespace DalsaTec.Gaea.Engine;

public enum LoadingMechanism
{
    Normal,
    ForceLowResolution,
    SuspendEngine,
    Import,
    FullyComplete,
    LoadingTerrain,
    Asset,
    LoadAndRunOnDemand,
    LoadLowResPreviewOnly,
    LowResolution,
    None,
    OpenSessionOrProject,
    Template,
}
