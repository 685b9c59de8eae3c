/*
 * A draggable, pickable marker tied to an annotation id that stays on the terrain surface. Pointer
 * down starts a Drag25D and sets Scene.IsInteracting, which holds the orbit camera still. Each
 * move sets the position to the terrain point under the cursor plus the grab offset, snaps it to
 * the terrain and raises Dragged. Pointer up clears the flag and ends the drag. A scene change
 * re-snaps the marker onto the new terrain.
 */
using System;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Gizmos
{
	public sealed class BillboardGizmo25 : SceneObject, IInteractable, ISceneContextAware
	{
		public Guid AnnotationId
		{
			get;
			set;
		}

		public event Action<Guid, Vector3>?	Dragged;
		public event Action<Guid>? DragStarted;
		public event Action<Guid>?	DragCompleted;
		public event Action<Guid>? Activated;

		/// <summary>World position = the single authoritative position</summary>
		public Vector3  WorldPosition => Transform.Position;
		public Vector2 Size = new Vector2(10, 10);
		public Vector4 Color = new Vector4(1, 1, 1, 1);
		public Texture2D? Texture;
		public BillboardMode BillboardMode = BillboardMode.Cylindrical;

		private Drag25D Drag = new Drag25D();

		public BillboardGizmo25(string name, Texture2D? texture) : base(name)
		{
			Layer = RenderLayer.World;
			RenderStage = WorldStage.Opaque;
			IsPickable = true;
			Texture = texture;
		}

		public void OnSceneContextChanged(SceneModel scene)
		{
			SnapToTerrain(scene.Terrain);
		}

		public void SetPosition(Vector3 p)
		{
			Transform.Position = p;
		}

		public void SnapToTerrain(TerrainData? terrain)
		{
			if (terrain is null)
			{
				return;
			}

			// The position is projected onto the terrain. With no terrain, the position is left as
			// it is.
			SetPosition(terrain.ProjectToTerrain(WorldPosition));
		}

		internal override ObjectRenderer CreateRenderer(RenderDevice device)
		{
			return new BillboardGizmoRenderer(device, this);
		}

		public bool OnPointerDown(in InteractionContext ctx, in PointerEvent e)
		{
			// The result of Begin is not checked, so when the centre is off-screen the drag stays
			// inactive and later moves do nothing.
			Drag.Begin(ctx, e.ScreenPosPx, WorldPosition);

			ctx.Scene.IsInteracting = true;

			DragStarted?.Invoke(AnnotationId);

			return true;
		}

		public void OnPointerMove(in InteractionContext ctx, in PointerEvent e)
		{
			if (Drag.TryMove(ctx.Render, e.ScreenPosPx, out var world))
			{
				ctx.Scene.IsInteracting = true;

				SetPosition(world);
				// Snapping after SetPosition projects the picked point onto the terrain surface.
				SnapToTerrain(ctx.Scene.Terrain);

				Dragged?.Invoke(AnnotationId, WorldPosition);
			}
		}

		public void OnPointerUp(in InteractionContext ctx, in PointerEvent e)
		{
			// The flag is cleared on any pointer up, so the camera responds again.
			ctx.Scene.IsInteracting = false;

			Drag.End();

			DragCompleted?.Invoke(AnnotationId);
		}
	}
}
