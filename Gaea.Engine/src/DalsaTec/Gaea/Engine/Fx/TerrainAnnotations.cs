/*
 * Models pins placed on the terrain in the 3D view. Each annotation stores a normalized UV, a
 * height offset, its appearance and, for bookmarks, a saved camera framing; AnnotationData wraps
 * the list with a format version for saving. AnnotationController sits between the UI and an
 * AnnotationStore: it adds, duplicates and updates annotations through the store and selects
 * whatever it creates, copies or activates. It reaches the 3D viewport only through three optional
 * delegates that capture, restore and navigate the camera, and when a delegate is unset the
 * matching step is skipped.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace DalsaTec.Gaea.Engine.Fx
{
	/// <summary>
	/// A persistent 3D annotation pinned to a clicked terrain location.
	/// </summary>
	public sealed class Annotation
	{
		/// <summary>Unique annotation identifier.</summary>
		public Guid Id { get; set; } = Guid.NewGuid();
		/// <summary>The annotation kind.</summary>
		public AnnotationKind Kind { get; set; }
		/// <summary>The display name.</summary>
		public string? Name { get; set; } = "Location";
		/// <summary>An optional user description.</summary>
		public string? Description { get; set; } = "";
		/// <summary>The normalized [0,1] terrain UV of the pin.</summary>
		public Vector2 UV { get; set; } = new Vector2(0.5f);
		/// <summary>The metre offset above the surface height.</summary>
		public float HeightOffsetMeters { get; set; }
		/// <summary>The icon resource name.</summary>
		public string Icon { get; set; } = "Bolt";
		/// <summary>The ARGB hex tint.</summary>
		public string Color { get; set; } = "#FFFDB813";
		/// <summary>True when the pin is drawn.</summary>
		public bool Visible { get; set; } = true;
		/// <summary>The Bookmark camera framing (null for other kinds).</summary>
		public CameraBookmark? Camera { get; set; }

		/// <summary>
		/// Returns a duplicate (new id, "(copy)" suffixed name).
		/// </summary>
		public Annotation Clone()
		{
			// The camera is copied through CameraBookmark.Clone, a memberwise copy of structs and
			// strings, so the duplicate shares no mutable state with the original. The name gains
			// a suffix: "Location" becomes "Location (copy)" and copying that gives "Location
			// (copy) (copy)", while a null name gives " (copy)".
			return new Annotation
			{
				Id = Guid.NewGuid(), Kind = Kind, Name = Name + " (copy)",
				Description = Description, UV = UV, HeightOffsetMeters = HeightOffsetMeters,
				Icon = Icon, Color = Color, Visible = Visible, Camera = Camera?.Clone()
			};
		}
	}

	/// <summary>
	/// A stored 3D camera framing for a Bookmark.
	/// </summary>
	public sealed class CameraBookmark
	{
		/// <summary>The camera position.</summary>
		public Vector3 Position { get; set; }
		/// <summary>The look-at orbit target.</summary>
		public Vector3 Target { get; set; }
		/// <summary>The camera orientation.</summary>
		public Quaternion Orientation { get; set; } = Quaternion.Identity;
		/// <summary>The field of view, degrees.</summary>
		public float FieldOfViewDegrees { get; set; } = 60;
		/// <summary>The orbit distance.</summary>
		public float OrbitDistance { get; set; }
		/// <summary>The 3D viewport mode.</summary>
		public string Mode { get; set; } = "Mesh";
		/// <summary>Returns a copy.</summary>
		public CameraBookmark Clone() { return (CameraBookmark)MemberwiseClone(); }
	}

	/// <summary>
	/// Serializable container of a document's annotations.
	/// </summary>
	public sealed class AnnotationData
	{
		/// <summary>The data format version.</summary>
		public int Version { get; set; } = 1;
		/// <summary>The list of annotations.</summary>
		public List<Annotation> Items { get; set; } = new();
	}

	/// <summary>
	/// The UI-facing annotation operation layer.
	/// </summary>
	public sealed partial class AnnotationController
	{
		/// <summary>Gets the backing store.</summary>
		public AnnotationStore Store { get; }

		/// <summary>Gets or sets the delegate that captures the current 3D camera.</summary>
		public Func<CameraBookmark>? CaptureCamera { get; set; }
		/// <summary>Gets or sets the delegate that restores a camera onto the 3D viewport.</summary>
		public Action<CameraBookmark>? RestoreCamera { get; set; }
		/// <summary>Gets or sets the delegate that navigates the 3D camera to a UV.</summary>
		public Action<Vector2>? NavigateToUV { get; set; }

		/// <summary>Occurs when the active selection changes.</summary>
		public event Action<Guid?>? SelectionChanged;

		/// <summary>Gets the selected annotation id.</summary>
		public Guid? SelectedId { get; private set; }

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="store">The store.</param>
		public AnnotationController(AnnotationStore store)
		{
			Store = store;
		}

		/// <summary>
		/// Create an annotation at a UV; Bookmark captures the camera; becomes Active.
		/// </summary>
		/// <param name="kind">The annotation kind.</param>
		/// <param name="uv">The terrain UV.</param>
		/// <returns>The created annotation.</returns>
		public Annotation Create(AnnotationKind kind, Vector2 uv)
		{
			var a = Store.Add(kind, uv);
			// Only bookmarks get a camera, and only when a capture delegate is set; other kinds,
			// and bookmarks created without one, keep Camera null.
			if (kind == AnnotationKind.Bookmark && CaptureCamera != null)
			{
				Store.Update(a.Id, x => x.Camera = CaptureCamera());
			}
			Select(a.Id);
			return a;
		}

		/// <summary>
		/// Duplicate and re-select the duplicate.
		/// </summary>
		/// <param name="id">The annotation id.</param>
		/// <returns>The duplicate.</returns>
		public Annotation Duplicate(Guid id)
		{
			// Unlike Activate, a missing id here is an error and throws InvalidOperationException.
			var original = Store.Find(id) ?? throw new InvalidOperationException("Annotation not found.");
			var copy = original.Clone();
			// The clone carries a fresh id, so adding it never reuses the original's id.
			Store.Add(copy);
			Select(copy.Id);
			return copy;
		}

		/// <summary>
		/// Activate: select, then navigate — Bookmark restores the stored camera;
		/// all other kinds navigate to the pin UV.
		/// </summary>
		/// <param name="id">The annotation id.</param>
		public void Activate(Guid id)
		{
			var a = Store.Find(id);
			// A missing id is ignored without error.
			if (a == null) return;
			Select(id);
			// A bookmark without a stored camera falls back to navigating to its UV, like any
			// other kind.
			if (a.Kind == AnnotationKind.Bookmark && a.Camera != null)
			{
				// The viewport receives a copy, so changes it makes cannot alter the stored
				// bookmark.
				RestoreCamera?.Invoke(a.Camera.Clone());
			}
			else
			{
				NavigateToUV?.Invoke(a.UV);
			}
		}

		/// <summary>
		/// Re-capture the current camera into a Bookmark (Bookmark only).
		/// </summary>
		/// <param name="id">The annotation id.</param>
		public void UpdateCamera(Guid id)
		{
			// Without a capture delegate the call returns before touching the store, so no kind
			// check happens either.
			if (CaptureCamera == null) return;
			Store.Update(id, a =>
			{
				// The kind is checked before capturing, so a non-bookmark id throws without
				// calling CaptureCamera.
				if (a.Kind != AnnotationKind.Bookmark) throw new InvalidOperationException("Only Bookmark annotations hold a camera.");
				a.Camera = CaptureCamera();
			});
		}
	}

	/// <summary>
	/// A collection change record.
	/// </summary>
	/// <param name="Kind">The change kind.</param>
	/// <param name="Id">The affected annotation id.</param>
	public sealed record AnnotationChange(AnnotationChangeKind Kind, Guid Id);
}
