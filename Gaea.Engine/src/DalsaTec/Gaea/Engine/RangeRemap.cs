/*
 * Range remapping choices: None 0, Autolevel 1 and Equalize 2.
 */
namespace DalsaTec.Gaea.Engine;

public enum RangeRemap
{
    None,
    Autolevel,
    Equalize
}
