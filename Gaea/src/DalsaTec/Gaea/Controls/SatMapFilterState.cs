/*
 * Holds the choices made in the SatMap filter panel: terrain flags, appearance and flow levels,
 * sort order, an optional similarity target and fuzziness. SatMapListBox.ApplyFilters reads it to
 * rebuild the catalog filter.
 */
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

namespace DalsaTec.Gaea.Controls;

public sealed class SatMapFilterState
{
    public bool FavoritesOnly { get; set; }
    public bool CustomOnly { get; set; }

    public bool Vegetation { get; set; }
    public bool Water { get; set; }
    public bool SnowIce { get; set; }
    public bool SoilClay { get; set; }
    public bool MineralOre { get; set; }
    public bool LavaHeat { get; set; }

    public TemperatureFilter Temperature { get; set; } = TemperatureFilter.Any;
    public SaturationFilter Saturation { get; set; } = SaturationFilter.Any;
    public FilterLevel Contrast { get; set; } = FilterLevel.Any;
    public GradientFlow Flow { get; set; } = GradientFlow.Any;
    public GradientSort Sort { get; set; } = GradientSort.Original;

    public GradientAnalysis? SimilarityTarget { get; set; }
    public bool IsSimilarityFiltered => SimilarityTarget is not null;

    public FilterFuzziness Fuzziness { get; set; } = FilterFuzziness.Balanced;

    /// <summary>
    /// True when any criterion narrows the list. Sort and Fuzziness are not counted, so a state
    /// that differs only in those still reports unfiltered.
    /// </summary>
    public bool IsFiltered =>
        CustomOnly ||
        FavoritesOnly ||
        Vegetation ||
        Water ||
        SnowIce ||
        SoilClay ||
        MineralOre ||
        LavaHeat ||
        Temperature != TemperatureFilter.Any ||
        Saturation != SaturationFilter.Any ||
        Contrast != FilterLevel.Any ||
        Flow != GradientFlow.Any ||
        SimilarityTarget is not null;

    /// <summary>
    /// Returns every property to the value a new instance starts with, including Sort back to
    /// Original and Fuzziness back to Balanced.
    /// </summary>
    public void Reset()
    {
        FavoritesOnly = false;
        CustomOnly = false;

        Vegetation = false;
        Water = false;
        SnowIce = false;
        SoilClay = false;
        MineralOre = false;
        LavaHeat = false;

        Temperature = TemperatureFilter.Any;
        Saturation = SaturationFilter.Any;
        Contrast = FilterLevel.Any;
        Flow = GradientFlow.Any;
        Sort = GradientSort.Original;

        SimilarityTarget = null;
        Fuzziness = FilterFuzziness.Balanced;
    }
}
