/*
 * Maps each FilterFuzziness level to a tolerance between 0.0 and 1.0; any unlisted value falls
 * back to Balanced's 0.35.
 */
namespace DalsaTec.Gaea.Controls;

public static class FilterFuzzinessExtensions
{
    public static double ToValue(this FilterFuzziness fuzziness) => fuzziness switch
    {
        FilterFuzziness.Strict => 0.0,
        FilterFuzziness.Balanced => 0.35,
        FilterFuzziness.Broad => 0.65,
        FilterFuzziness.Exploratory => 1.0,

        _ => 0.35
    };
}
