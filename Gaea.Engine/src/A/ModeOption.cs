namespace A
{
    /// <summary>
    /// Defines the <see cref="ModeOption" />.
    /// </summary>
    public enum ModeOption : int
    {
        /// <summary>
        /// Zero, so default(ModeOption) and any unset field read as First.
        /// </summary>
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
    }
}
