/*
 * Holds one static LayerBase reference shared program-wide, null until some code assigns it.
 */
using Gaea.Engine.Core.Layer;

namespace A;

internal sealed class LayerHolder
{
	internal static LayerBase Layer;
}
