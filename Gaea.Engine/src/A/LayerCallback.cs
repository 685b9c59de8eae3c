namespace A
{
    /// <summary>
    /// Defines the <see cref="LayerCallback" />
    /// </summary>
    /// <param name="layer">The layer<see cref="Gaea.Engine.Core.Layer.LayerBase" /></param>
    public delegate void LayerCallback(Gaea.Engine.Core.Layer.LayerBase layer);
}
