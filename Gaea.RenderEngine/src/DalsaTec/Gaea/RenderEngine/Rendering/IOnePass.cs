/*
 * Declares a contract for objects exposing settable shading and view modes.
 */
namespace DalsaTec.Gaea.RenderEngine.Rendering
{
	public interface IOnePass
	{
		ShadingMode ShadingMode { get; set; }
		ViewMode ViewMode { get; set; }
	}
}
