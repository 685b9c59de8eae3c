namespace A
{
    /// <summary>
    /// Defines the <see cref="SourceEventHandler" />
    /// </summary>
    /// <param name="sender">The sender<see cref="object" /></param>
    /// <param name="e">The e<see cref="IPA" /></param>
    internal delegate void SourceEventHandler(object sender, IPA e);
}
