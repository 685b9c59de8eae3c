namespace A
{
    /// <summary>
    /// Defines the <see cref="SenderEventHandler" />
    /// </summary>
    /// <param name="sender">The sender<see cref="object" /></param>
    /// <param name="e">The e<see cref="ZPA" /></param>
    internal delegate void SenderEventHandler(object sender, ZPA e);
}
