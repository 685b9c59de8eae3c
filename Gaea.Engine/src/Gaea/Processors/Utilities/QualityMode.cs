/*
 * Quality levels where Low is 0, Medium 1 and High 2, so they sort by value.
 */
namespace Gaea.Processors.Utilities;

public enum QualityMode
{
    Low,
    Medium,
    High
}
