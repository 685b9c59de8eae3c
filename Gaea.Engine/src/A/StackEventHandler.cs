namespace A
{
    /// <summary>
    /// Defines the <see cref="StackEventHandler" />
    /// </summary>
    /// <param name="sender">The sender<see cref="object" /></param>
    /// <param name="stack">The stack<see cref="NTA" /></param>
    public delegate void StackEventHandler(object sender, NTA stack);
}
