using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	/// <summary>
	/// Per-frame interaction context for manipulators and selection.
	/// </summary>
	/// <remarks>
	/// This type provides the render context, per-frame input state, and a pre-allocated
	/// <see cref="DrawContext"/> for picking/draw-list work. The host is responsible for
	/// providing input and applying modifier policy (for example, gizmo nudge increments).
	/// </remarks>
	public readonly struct InteractionContext
	{
		/// <summary>
		/// Scene model being edited.
		/// </summary>
		public readonly SceneModel Scene;

		/// <summary>
		/// Render context for the current draw.
		/// </summary>
		public readonly RenderContext Render;

		/// <summary>
		/// Draw context used for picking/draw-list operations.
		/// </summary>
		public readonly DrawContext Draw;

		/// <summary>
		/// Per-frame input state.
		/// </summary>
		public readonly InputState Input;

		/// <summary>
		/// Renderer backing this editor.
		/// </summary>
		public readonly RenderScene Renderer;

		/// <summary>
		/// Initializes a new instance of <see cref="InteractionContext"/>.
		/// </summary>
		/// <param name="scene">Scene model being edited.</param>
		/// <param name="render">Render context for the current draw.</param>
		/// <param name="input">Per-frame input state.</param>
		/// <param name="renderer">Renderer backing this editor.</param>
		public InteractionContext(
			SceneModel scene,
			RenderContext render,
			InputState input,
			RenderScene renderer)
		{
			Scene = scene;
			Render = render;
			Input = input;
			// A DrawContext is created for every InteractionContext, so each instance carries its
			// own.
			Draw = render.CreateDrawContext();
			Renderer = renderer;
		}
	}
}
