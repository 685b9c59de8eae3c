/*
 * Scene object holding an editable list of control points, shown in both viewport types; it is
 * visited through a NullObjectRenderer that draws nothing.
 */
using System.Collections.Generic;
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Core;

namespace DalsaTec.Gaea.RenderEngine.Rendering;

public sealed class SplineObject : SceneObject
{
	public readonly List<Vector3> ControlPoints = new List<Vector3>();

	private int _version;

	public int Version
	{
		get
		{
			return _version;
		}
		private set
		{
			_version = value;
		}
	}

	public SplineObject(string name)
		: base(name)
	{
		base.VisibilityMask = ViewportVisibility.Both;
	}

	/// <summary>
	/// ControlPoints can be changed in place with no notice, so Version moves only when this is
	/// called after an edit.
	/// </summary>
	public void MarkDirty()
	{
		Version++;
	}

	internal override global::ObjectRenderer CreateRenderer(RenderDevice device)
	{
		return new NullObjectRenderer();
	}
}
