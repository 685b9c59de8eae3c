/*
 * Collects viewport input and routes pointer events to interactive scene objects. Each pointer
 * event first updates the shared InputState, then goes to the InteractionSystem inside a fresh
 * InteractionContext built from the scene, render context, input and RenderScene. Key events only
 * update the input state, and ResetInput clears both.
 */
namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public sealed class ViewportController
	{
		private readonly Rendering.RenderScene RenderScene;

		public readonly InputState Input = new();
		public readonly InteractionSystem Interaction = new();

		public ViewportController(Rendering.RenderScene renderScene)
		{
			RenderScene = renderScene;
		}


		public void ProcessPointer(Core.SceneModel scene, Rendering.RenderContext renderContext, in PointerEvent e)
		{
			Input.Apply(e);

			var ctx = new InteractionContext(scene, renderContext, Input, RenderScene);

			Interaction.Process(ctx, e);
		}

		public void ProcessKey(Core.SceneModel scene, Rendering.RenderContext render, in KeyEvent e)
		{
			Input.Apply(e);
		}

		public void ResetInput()
		{
			Input.Reset();
			Interaction.Reset();
		}
	}
}
