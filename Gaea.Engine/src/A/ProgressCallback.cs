namespace A
{
    /// <summary>
    /// Defines the <see cref="ProgressCallback" />
    /// </summary>
    /// <param name="message">The message<see cref="string" /></param>
    /// <param name="current">The current<see cref="int" /></param>
    /// <param name="total">The total<see cref="int" /></param>
    internal delegate void ProgressCallback(string message, int current, int total);
}
