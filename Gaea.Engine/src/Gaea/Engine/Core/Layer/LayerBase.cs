/*
 * Delegate types for a layer's warning and progress notifications, both passing the sending
 * LayerBase.
 */
namespace Gaea.Engine.Core.Layer;

public delegate void WarningsGenerated(LayerBase sender);

public delegate void NotifyProgress(LayerBase sender, LayerProgressArgs args);
