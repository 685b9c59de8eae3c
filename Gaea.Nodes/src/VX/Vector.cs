/*
 * Turns a 2D spline plus a set of shape settings into a heightmap. Every public property except
 * Spline is a plain field wrapper tagged as a node parameter. Build commits an empty map when the
 * spline is null or has fewer than three points. Otherwise it copies the parameters into one
 * ShapeProfile and hands it to one of two ShapeGenerator methods, chosen by whether the spline is
 * closed.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core.ShapeCore;

namespace DalsaTec.Gaea.Nodes.VX;

[New(NewNodeType.Normal)]
[Family("Basic")]
[Name("Vector")]
[Keywords("draw drawing spline bezier shape mask path")]
[ShortCode("ve")]
[Toolbox(NodeCategory.Create)]
[Classification(Classification.FX)]
[RequiresBaking]
public class Vector : Node
{
	/// <summary>
	/// Stays null until Spline is assigned; Build treats null the same as a spline with too few
	/// points.
	/// </summary>
	private Spline2D spline;

	private ShapeMode mode;

	/// <summary>
	/// Each numeric and bool initializer below equals the default in its property's Parameter
	/// attribute, so keep the two in step when changing either.
	/// </summary>
	private float outlineThickness = 0.04f;

	private float shellInnerRadius = 0.5f;

	private float contourSpacing = 0.08f;

	private float contourThickness = 0.015f;

	private float contourPhase;

	private ShapeEdgeProfile profile = ShapeEdgeProfile.Smooth;

	private float profilePower = 1f;

	private ShapeEdge edge = ShapeEdge.Soft;

	private float softness = 0.005f;

	private ShapeEdgeProfile edgeProfile = ShapeEdgeProfile.Smooth;

	private float edgePower = 1f;

	private float offset;

	private ShapeInteriorProfile interiorProfile;

	private float interiorProfilePower = 1f;

	private float height = 1f;

	private bool useBevel;

	private float bevel = 0.08f;

	private bool useRim;

	private float rimHeight = 0.2f;

	private float rimWidth = 0.08f;

	private float rimOffset;

	private bool openEditor;

	/// <summary>
	/// Has no Parameter attribute, unlike the other properties. The setter stores the given
	/// reference, so the next Build reads whatever that object holds at that time.
	/// </summary>
	public DalsaTec.Gaea.Nodes.Core.ShapeCore.Spline2D Spline
	{
		get
		{
			return spline;
		}
		set
		{
			spline = value;
		}
	}

	[Group("Mode", GroupType.Default, false)]
	[Parameter(Parameters.Select, ShapeMode.Filled, 0f, 1f)]
	public ShapeMode Mode
	{
		get
		{
			return mode;
		}
		set
		{
			mode = value;
		}
	}

	/// <summary>
	/// Setters store values unchanged. The minimum and maximum in each Parameter attribute are not
	/// enforced here, so direct assignment can pass values outside them.
	/// </summary>
	[Parameter(0.04f, 0f, 1f)]
	public float OutlineThickness
	{
		get
		{
			return outlineThickness;
		}
		set
		{
			outlineThickness = value;
		}
	}

	[Parameter(0.5f, 0.01f, 0.99f)]
	public float ShellInnerRadius
	{
		get
		{
			return shellInnerRadius;
		}
		set
		{
			shellInnerRadius = value;
		}
	}

	[Parameter(0.08f, 0.001f, 1f)]
	public float ContourSpacing
	{
		get
		{
			return contourSpacing;
		}
		set
		{
			contourSpacing = value;
		}
	}

	[Parameter(0.015f, 0.001f, 1f)]
	public float ContourThickness
	{
		get
		{
			return contourThickness;
		}
		set
		{
			contourThickness = value;
		}
	}

	[Parameter(0f, 0f, 1f)]
	public float ContourPhase
	{
		get
		{
			return contourPhase;
		}
		set
		{
			contourPhase = value;
		}
	}

	[Parameter(Parameters.Select, ShapeEdgeProfile.Smooth, 0f, 1f)]
	public ShapeEdgeProfile Profile
	{
		get
		{
			return profile;
		}
		set
		{
			profile = value;
		}
	}

	[Parameter(1f, 0.1f, 8f)]
	public float ProfilePower
	{
		get
		{
			return profilePower;
		}
		set
		{
			profilePower = value;
		}
	}

	[Parameter(Parameters.Radio, ShapeEdge.Soft, 0f, 1f)]
	public ShapeEdge Edge
	{
		get
		{
			return edge;
		}
		set
		{
			edge = value;
		}
	}

	[Parameter(0.005f, 0f, 0.25f)]
	public float Softness
	{
		get
		{
			return softness;
		}
		set
		{
			softness = value;
		}
	}

	[Parameter(Parameters.Select, ShapeEdgeProfile.Smooth, 0f, 1f)]
	public ShapeEdgeProfile EdgeProfile
	{
		get
		{
			return edgeProfile;
		}
		set
		{
			edgeProfile = value;
		}
	}

	[Parameter(1f, 0.1f, 8f)]
	public float EdgePower
	{
		get
		{
			return edgePower;
		}
		set
		{
			edgePower = value;
		}
	}

	[Parameter(0f, -1f, 1f)]
	public float Offset
	{
		get
		{
			return offset;
		}
		set
		{
			offset = value;
		}
	}

	[Parameter(Parameters.Select, ShapeInteriorProfile.Flat, 0f, 1f)]
	public ShapeInteriorProfile InteriorProfile
	{
		get
		{
			return interiorProfile;
		}
		set
		{
			interiorProfile = value;
		}
	}

	[Parameter(1f, 0.1f, 16f)]
	public float InteriorProfilePower
	{
		get
		{
			return interiorProfilePower;
		}
		set
		{
			interiorProfilePower = value;
		}
	}

	[Separator]
	[Parameter(1f, 0f, 1f)]
	public float Height
	{
		get
		{
			return height;
		}
		set
		{
			height = value;
		}
	}

	[Group("Effects", GroupType.Default, false)]
	[Parameter(false, 0f, 1f)]
	public bool UseBevel
	{
		get
		{
			return useBevel;
		}
		set
		{
			useBevel = value;
		}
	}

	[Parameter(0.08f, 0.001f, 1f)]
	public float Bevel
	{
		get
		{
			return bevel;
		}
		set
		{
			bevel = value;
		}
	}

	[Parameter(false, 0f, 1f)]
	public bool UseRim
	{
		get
		{
			return useRim;
		}
		set
		{
			useRim = value;
		}
	}

	[Parameter(0.2f, 0f, 2f)]
	public float RimHeight
	{
		get
		{
			return rimHeight;
		}
		set
		{
			rimHeight = value;
		}
	}

	[Parameter(0.08f, 0.001f, 1f)]
	public float RimWidth
	{
		get
		{
			return rimWidth;
		}
		set
		{
			rimWidth = value;
		}
	}

	[Parameter(0f, -1f, 1f)]
	public float RimOffset
	{
		get
		{
			return rimOffset;
		}
		set
		{
			rimOffset = value;
		}
	}

	/// <summary>
	/// Build never reads this value, and it is not copied into the ShapeProfile.
	/// </summary>
	[Parameter(Parameters.Button, "vector-editor")]
	[Name("Open Editor")]
	public bool OpenEditor
	{
		get
		{
			return openEditor;
		}
		set
		{
			openEditor = value;
		}
	}

	public Vector()
	{
		base.Name = "Vector";
	}

	internal override void Build()
	{
		// The null test comes first so that Count is never read on a null spline. Count values 0,
		// 1 and 2 all end here, including a two-point open spline, and the node still commits a
		// map.
		if (Spline == null || Spline.Count < 3)
		{
			Commit(Engine.Map.Empty(true), true, true);
			return;
		}
		// Copies all 22 Parameter properties except OpenEditor. A new shape parameter must also be
		// added here, or the generators will never see it.
		ShapeProfile shapeProfile = new ShapeProfile
		{
			Mode = Mode,
			Height = Height,
			Offset = Offset,
			OutlineThickness = OutlineThickness,
			ShellInnerRadius = ShellInnerRadius,
			Edge = Edge,
			Softness = Softness,
			EdgeProfile = EdgeProfile,
			EdgePower = EdgePower,
			Profile = Profile,
			ProfilePower = ProfilePower,
			InteriorProfile = InteriorProfile,
			InteriorProfilePower = InteriorProfilePower,
			ContourSpacing = ContourSpacing,
			ContourThickness = ContourThickness,
			ContourPhase = ContourPhase,
			UseBevel = UseBevel,
			Bevel = Bevel,
			UseRim = UseRim,
			RimHeight = RimHeight,
			RimWidth = RimWidth,
			RimOffset = RimOffset
		};
		// Only Resolution.X is passed, so both generators receive a single side length (1024 for a
		// 1024-wide context). The same spline and profile go to either path, and only
		// Spline.Closed chooses between them.
		if (Spline.Closed)
		{
			Commit(ShapeGenerator.Generate(base.context.Resolution.X, Spline, shapeProfile), true, true);
		}
		else
		{
			Commit(ShapeGenerator.GenerateOpenSpline(base.context.Resolution.X, Spline, shapeProfile), true, true);
		}
	}
}
