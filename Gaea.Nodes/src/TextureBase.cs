/*
 * Builds a mask texture from an input height map. The base texture comes from the structure
 * settings and an optional second map, and is normalized. Optional peak detail, an accentuation
 * and an enhancement are then applied, and the result may be reversed before it is committed.
 * Resources are loaded first because the Hill accentuation reads a color set from them.
 */
using System;
using System.Collections.Generic;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing._1D.Spline;
using DalsaTec.Gaea.Nodes.Core;
using static DalsaTec.Gaea.Nodes.NodeInputs;

namespace DalsaTec.Gaea.Nodes
{

	[Family("Texture")]
	[Name("TextureBase")]
	[Classification(Classification.Terraform)]
	[Toolbox(NodeCategory.Lists)]
	[ShortCode("tb")]
	public class TextureBase: Node
	{
		private float peaks;
		private AccentuateType _accentuate;
		private float _slope = 0.25f;
		private float _scale = 0.15f;
		private float _soil = 0.6f;
		private float _patches = 0.4f;
		private float _chaos = 0.1f;
		private ProcessInput _enhance = ProcessInput.None;

		public TextureBase()
		{
			Name = "Texture Base";
			Version = 3;
            // Adds the second single port, which Build reads as Ins[1] and passes to the texture
            // call as a copy, or as null when nothing is connected.
            Ports.Add(new DalsaTec.Gaea.Engine.Fx.Port("In", PortType.Single));
		}

		[Group("Structure", GroupType.Start, false)]
        [Parameter(0.25f, 0f, 1f)]
		public float Slope
		{
			get { return _slope; }
			set { _slope = value; }
		}
        
		[Parameter(0.15f, 0f, 1f)] [Name("Flows")]
		public float Scale
		{
			get { return _scale; }
			set { _scale = value; }
		}
        
		[Parameter(0.6f, 0f, 1f)]
		public float Soil
		{
			get { return _soil; }
			set { _soil = value; }
		}
        
		[Parameter(0.4f, 0f, 1f)]
		public float Patches
		{
			get { return _patches; }
			set { _patches = value; }
		}
        
		[Parameter(0.1f, 0f, 1f)]
		public float Chaos
		{
			get { return _chaos; }
			set { _chaos = value; }
		}
        
		[Parameter(0f, 0f, 1f)]
		public float Peaks
		{
			get { return peaks; }
			set { peaks = value; }
		}
        
		[Group("Processing", GroupType.Start, false)]
        [Parameter(Parameters.Choice, AccentuateType.Off, 0f, 1f)] [Name("Accentuate")]
		public AccentuateType Accentuation
		{
			get { return _accentuate; }
			set { _accentuate = value; }
		}
        
		[Parameter(Parameters.Choice, ProcessInput.None, 0f, 1f)]
		public ProcessInput Enhance
		{
			get { return _enhance; }
			set { _enhance = value; }
		}
        
		[Parameter(false, 0f, 1f)]
		public bool Reverse { get; set; }
        
		[Parameter(Parameters.Seed)]
		public int Seed { get; set; } = Global.GetRandomSeed();

		internal override void Build()
		{
			this.RenderAsMask();
			// Blocks until resources are loaded, so the color lookup in the Hill case can succeed.
			ResourceWorkflows.EnsureLoaded(false).Wait();

			// Mod is a copy of the input, reused below as the source for the peaks, Sky and Hill
			// layers.
			var Mod = Check<Map>(In).Copy();

			Map Output = Texturize.TextureBase(Mod
				, Slope, Scale
				, Soil, Chaos, Patches, Seed
				, Ins[1] == null ? null : Check<Map>(Ins[1])?.Copy());

			Output = Output.Normalize();

			// At 0 the peaks layer is skipped; otherwise a normalized GraphicEQ profile of the
			// input, scaled by Peaks, is added and the sum goes through SCurve.
			if (Peaks > 0)
			{
				var p = Profiles.GraphicEQ(Mod, 0, 1, 1, 1, 1, 5, 5).Normalize() * Peaks;
				Output += p;
				PMath.SCurve(Output);
			}

			switch (Accentuation)
			{
			case AccentuateType.Sky:
                // Sky adds half of the input's convex curvature, taken over a 0 to 5 range with
                // falloff 0.1.
                var cv = CurvatureTools.GetCurvature(Mod, 0, 5, 0.1f, CurvatureType.Convex);
                Output += cv * 0.5f;
                break;
            case AccentuateType.Hill:
				Polyline1DIrregular _pid = new Polyline1DIrregular(PolylineInterpolationMethod.Hermite);
				// The colors come from a fixed color set looked up by its Guid.
				Byte3[] _byte3Colors = ResourceWorkflows._Visual.GetColors(Guid.Parse("e3bc399c-eb86-446b-b88b-95cc625b74c4"));
				var _colorCount = _byte3Colors.Length;
				var _float4ColorsToUse = new List<Float4>();
				// Each channel value is divided by 257, and each color gets position f/count in W;
				// with 4 colors the positions are 0, 0.25, 0.5 and 0.75.
				for (int f = 0; f < _colorCount; f++) _float4ColorsToUse.Add(new Float4(_byte3Colors[f].R / 257f, _byte3Colors[f].G / 257f, _byte3Colors[f].B / 257f, f / (float)_colorCount));
				// The spline is keyed on W and carries X, so only the red value of each color
				// shapes the curve.
				_pid.RebuildFromUnsortedData(_float4ColorsToUse, item => item.W, item => item.X);
				// Soil2 of the input, gamma-adjusted with 0.5 and clamped, is passed through the
				// spline to make the gradient source.
				Map h = Map.Generate(PMath.Clamp(PMath.Gamma(Texturize.Soil2(Mod, 0.6f), 0.5f)), _pid.Interpolate);
				// The single map is repeated into three channels before GradientMap uses it.
				h = new Map(new[] { h, h, h });
				Output = MappingTools.GradientMap(Output, h);
				PMath.SCurve(Output);
				break;
            case AccentuateType.Off:
            default:
				break;
			}

			// None normalizes the result again, Smooth applies SCurve with 2, and any other value
			// leaves the result unchanged.
			switch (Enhance)
			{
			case ProcessInput.None: 
				Output = Output.Normalize();
				break;
			case ProcessInput.Smooth: 
				Output = PMath.SCurve(Output,2);
				break;
			default:
				break;
			}
			
			if (Reverse)
				Output = PMath.Reverse(Output);

			Commit(Output);
		}
	}
}
