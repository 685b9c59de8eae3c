namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// None is 0, so it is the default.
/// </summary>
public enum TickType
{
    None,
    Curve,
    TerrainMarks,
    Degrees90,
    Degrees360,
    // Members the nodes name
    LargeA,
    SliderY,
    Hundreds,
    Thirties,
    Tenths,
    Cardinal,
    // Tick kinds the editor names
    Logarithmic,
    Psg,
    Radian
}
