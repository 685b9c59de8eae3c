namespace A
{
    /// <summary>
    /// Clamps a value between a minimum and a maximum.
    /// </summary>
    internal static class ClampHelper
    {
        /// <summary>
        /// If min is greater than max, any value below min returns min, not max.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// NaN fails both comparisons and comes back unchanged.
        /// </summary>
        public static double Clamp(double value, double min, double max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
