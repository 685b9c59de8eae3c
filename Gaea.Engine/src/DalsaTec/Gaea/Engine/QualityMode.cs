/*
 * Three quality levels: Low 0, Medium 1 and High 2.
 */
namespace DalsaTec.Gaea.Engine;

public enum QualityMode
{
    Low,
    Medium,
    High
}
