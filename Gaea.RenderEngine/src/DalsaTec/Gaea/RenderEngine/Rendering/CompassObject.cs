/*
 * HUD-layer object shown in both viewport types; its NullObjectRenderer lets RenderScene visit it
 * each frame without drawing anything.
 */
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class CompassObject : SceneObject
{
	public CompassObject(string name)
		: base(name)
	{
		base.Layer = RenderLayer.Hud;
		base.VisibilityMask = ViewportVisibility.Both;
	}

	internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
	{
		return new NullObjectRenderer();
	}
}
