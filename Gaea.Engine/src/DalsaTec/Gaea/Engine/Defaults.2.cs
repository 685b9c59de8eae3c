/*
 * Serializable export defaults: the file formats for heightfield, mask and colour output and a
 * filename delimiter, all initialised from ResourceArrays and ResourceStrings, plus two flags that
 * start false.
 */
using System;
using System.ComponentModel;
using DalsaTec.Gaea.Engine.Services.Export;

namespace DalsaTec.Gaea.Engine;

[Serializable]
[Browsable(true)]
public class Defaults
{
    public FileFormats HeightfieldFormat { get; set; } = (FileFormats) ResourceArrays.GetInt32(22);
    /// <summary>
    /// MaskFormat and ColorFormat read the same resource index, so a new instance starts with both
    /// formats equal.
    /// </summary>
    public FileFormats MaskFormat { get; set; } = (FileFormats) ResourceArrays.GetInt32(23);
    public FileFormats ColorFormat { get; set; } = (FileFormats) ResourceArrays.GetInt32(23);
    public string FilenameDelimiter { get; set; } = ResourceStrings.LookupString(24849);

    [DefaultValue(false)]
    public bool RemovePrimaryPortName { get; set; } = false;
    [DefaultValue(false)]
    public bool ShowRegionReferenceImage { get; set; } = false;
}
