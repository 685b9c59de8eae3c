namespace A
{
    /// <summary>
    /// Defines the <see cref="LevelOption" />.
    /// </summary>
    internal enum LevelOption : int
    {
        /// <summary>
        /// Zero makes First the default(LevelOption); explicit numbers survive member reordering.
        /// </summary>
        First = 0,
        Second = 1,
        Third = 2,
    }
}
