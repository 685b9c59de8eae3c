/*
 * Callback that passes a sender object and a string named nguid.
 */
namespace Gaea.Processors.Eroders;

public delegate void UpdateViewport(object sender, string nguid);
