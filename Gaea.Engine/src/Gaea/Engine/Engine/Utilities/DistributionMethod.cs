namespace Gaea.Engine.Engine.Utilities
{
    /// <summary>
    /// Probability distributions used in randomizers
    /// </summary>
    public enum DistributionMethod
    {
        /// <summary>
        /// The probability is evenly distributed, forming a rectangle
        /// </summary>
        Uniform,

        /// <summary>
        /// Uniform is value 0, so an unset DistributionMethod field falls back to Uniform.
        /// </summary>
        Poisson,

        Gaussian,
    }
}
