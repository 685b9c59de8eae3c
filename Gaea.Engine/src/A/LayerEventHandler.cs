namespace A
{
    /// <summary>
    /// Defines the <see cref="LayerEventHandler" />
    /// </summary>
    /// <param name="sender">The sender<see cref="Gaea.Engine.Core.Layer.LayerBase" /></param>
    public delegate void LayerEventHandler(Gaea.Engine.Core.Layer.LayerBase sender);
}
