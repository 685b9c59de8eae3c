using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using ImageMagick;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes
{
	/// <summary>
	/// The Swirl node warps a map using a rotation offset around a positioned center,
	/// or using randomized whorls.
	/// </summary>
	[New(NewNodeType.Real), Family("Effect"), Name("Swirl"), ShortCode("swi"), Toolbox(NodeCategory.Transform), Classification(Classification.Master | Classification.Medium)]
	[Gizmo(GizmoType.Gizmo | GizmoType.Gizmo2D)]
	public class Swirl : Node
	{
		private SwirlType _type = SwirlType.Swirl;
		private float _intensity = 0.15f;
		private float _x = 0.5f;
		private float _y = 0.5f;
		private WhorlType _whorlType = WhorlType.Stretch;
		private int _whorls = 10;
		private float _power = 0.3f;
		private int _seed = Global.GetRandomSeed();
		
		/// <summary>
		/// Node constructor
		/// </summary>
		public Swirl()
		{
			Name = "Swirl";
		}

		/// <summary>
		/// The mode of this node
		/// </summary>
		[IsPrime, Parameter(Parameters.Choice, SwirlType.Swirl)]
		public SwirlType Mode
		{
			get => _type;
			set => _type = value;
		}

		/// <summary>
		/// The intensity of the swirl rotation
		/// </summary>
		[Parameter(0.15f, 0.0f, 1.0f)]
		public float Size
		{
			get => _intensity;
			set => _intensity = value;
		}

		/// <summary>
		/// The X position of the swirl
		/// </summary>
		[Parameter(0.5, 0.0f, 1.0f)]
		public float X
		{
			get => _x;
			set => _x = value;
		}

		/// <summary>
		/// The Y position of the swirl
		/// </summary>
		[Parameter(0.5, 0.0f, 1.0f)]
		public float Y
		{
			get => _y;
			set => _y = value;
		}

		/// <summary>
		/// Sets the whorl type
		/// </summary>
		[Parameter(Parameters.Choice, WhorlType.Stretch)]
		public WhorlType Type
		{
			get => _whorlType;
			set => _whorlType = value;
		}

		/// <summary>
		/// The number of whorls
		/// </summary>
		[Parameter(10f, 3f, 150f)]
		public int Whorls
		{
			get => _whorls;
			set => _whorls = value;
		}

		/// <summary>
		/// The power of the effect
		/// </summary>
		[Parameter(0.3f, 0.0f, 3.0f)]
		public float Power
		{
			get => _power;
			set => _power = value;
		}

		/// <summary>
		/// The random generator seed
		/// </summary>
		[Parameter(Parameters.Seed)]
		public int Seed
		{
			get => _seed;
			set => _seed = value;
		}

		internal override void UpdateUI()
		{
			var swirl = Mode == SwirlType.Swirl;
			var whorl = Mode == SwirlType.Whorl;
			VisibilityTable[nameof(Size)] = swirl;
			VisibilityTable[nameof(X)] = swirl;
			VisibilityTable[nameof(Y)] = swirl;

			VisibilityTable[nameof(Type)] = whorl;
			VisibilityTable[nameof(Whorls)] = whorl;
			VisibilityTable[nameof(Power)] = whorl;
			VisibilityTable[nameof(Seed)] = whorl;
		}

		internal override void GizmoHit(Vector3 hit)
		{
			X = hit.X;
			Y = hit.Y;
		}

		internal override void Gizmo2DHit(Vector3 hit, float rotate = 0f, float scale = 1f)
		{
			X = hit.X;
			Y = hit.Y;
		}

		internal override Vector3 Gizmo2DPosition()
		{
			return new Vector3(X, Y, 0);
		}

		internal override Vector3 GetGizmoPosition()
		{
			return new Vector3(X, Y, 0);
		}

		internal override void Build()
		{
			var incoming = In.GetMap();
			// The helper's error is thrown, so everything below can assume incoming is not null.
			if (incoming == null)
			{
				throw ExHelper.RequiredNotConnected("Input");
			}

			if (Mode == SwirlType.Swirl)
			{
				// Size maps to a radius that grows linearly from 0.5 to 1.0 and is then scaled by
				// 150 over the resolution width. For example Size 0.15 at width 1024 gives 0.575 *
				// 150 / 1024, about 0.084. Y is flipped because the gizmo and the heightfield
				// count vertical position from opposite edges.
				var map = Others.SwirlHeightfield(incoming, (0.5f + Size / 2f) * 150f / context.Resolution.X,
					new Float2(X, 1f - Y));
				Commit(map, true, true);
			}

			if (Mode == SwirlType.Whorl)
			{
				var manipulate = incoming.ToMagickImage();
				// Mirrored virtual pixels keep the distortion from pulling in blank values at the
				// edges.
				manipulate.VirtualPixelMethod = VirtualPixelMethod.Mirror;
				manipulate.Interpolate = PixelInterpolateMethod.Spline;
				// A fixed seed gives the same control points every build, so the result can be
				// reproduced.
				var rnd = new Random(Seed);
				var c = new List<double>();
				// Random offsets are drawn from up to ±range around each point. For example a
				// width of 1024 with Power 0.3 gives a range of 3072, which is wider than the map
				// itself.
				var range = (int)(manipulate.Width * Power * 10.0f);
				if (Type == WhorlType.Offset)
				{
					manipulate.SetArtifact("offsets:power", (Power * 20f).ToString(CultureInfo.InvariantCulture));
					// The Shepards distortion takes its control points in groups of four (source
					// x, source y, destination x, destination y), which is why each whorl adds
					// four values.
					for (var i = 0; i < Whorls * 4; i += 1)
						c.Add(rnd.Next(0, (int)manipulate.Width));
				}
				else
				{
					for (var i = 0; i < Whorls; i += 1)
					{
						// All four coordinates are drawn near one base value, so every whorl's
						// source and destination points stay close on a diagonal band.
						var value = rnd.Next(0, (int)manipulate.Width);
						c.Add(rnd.Next(value - range, value + range));
						c.Add(rnd.Next(value - range, value + range));
						c.Add(rnd.Next(value - range, value + range));
						c.Add(rnd.Next(value - range, value + range));
					}
				}

				manipulate.Distort(DistortMethod.Shepards, c.ToArray());
				Commit(manipulate.ToMap(), true, true);
			}
		}
	}
}
