/*
 * Holds the export choices: the FileFormats value used for heightfields, masks and colors, and the
 * delimiter used in exported filenames. The constructor sets RAW for heightfields, PNG for masks
 * and colors, and an underscore as the delimiter. The two flags are never assigned, so they keep
 * the bool default of false, which matches their DefaultValue attributes.
 */
using System;
using System.ComponentModel;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Default formats and naming to use when exporting.
/// </summary>
[Serializable, Browsable(true)]
public class Defaults
{
    /// <summary>
    /// Defaults constructor
    /// </summary>
    public Defaults()
    {
        HeightfieldFormat = FileFormats.FloatRaw;
        MaskFormat = FileFormats.PNG16;
        ColorFormat = FileFormats.PNG8;
        FilenameDelimiter = "_";
    }

    /// <summary>
    /// Format to use when exporting Heightfields.
    /// </summary>
    public FileFormats HeightfieldFormat { get; set; }

    /// <summary>
    /// Format to use when exporting Masks.
    /// </summary>
    public FileFormats MaskFormat { get; set; }

    /// <summary>
    /// Format to use when exporting Colors.
    /// </summary>
    public FileFormats ColorFormat { get; set; }

    /// <summary>
    /// Delimiter when exporting files.
    /// </summary>
    public string FilenameDelimiter { get; set; }

    /// <summary>
    /// Remove the primary port name suffix when exporting any node output (heightfield, mask or color).
    /// </summary>
    [DefaultValue(false)]
    public bool RemovePrimaryPortName { get; set; }

    /// <summary>
    /// Show a spinning globe in the region editor to aid in the positioning of a Region.
    /// </summary>
    [DefaultValue(false)]
    public bool ShowRegionReferenceImage { get; set; }
}
