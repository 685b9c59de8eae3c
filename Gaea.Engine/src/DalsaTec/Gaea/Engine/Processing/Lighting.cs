/*
 * Computes terrain lighting on a square heightmap grid: cell normals, direct sun light with
 * optional specular, sky shadows, ambient occlusion and sun-ray exposure, which are then composed
 * into RGB light buffers. ProcessLighting drives the pipeline. It estimates the progress total,
 * builds normals, runs the diffuse and shadow passes, computes or reuses ambient occlusion,
 * composes rows in parallel and can normalize exposure afterwards. Shadows and occlusion come from
 * sweeps: each light direction is marched along parallel scan lines, hits are counted atomically
 * in photonMap, and a resolve pass scales the counts into ShadowMap or AmbientOcclusion. The
 * passes share instance state (resolution, heightmap, normals, maxb, zCoeff, fixResolution,
 * SoftShadowSamples), and some switch it to a reduced layer and back, so one instance can run only
 * one pass at a time.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Session = global::ProjectSession;

namespace DalsaTec.Gaea.Engine.Processing;

internal partial class Lighting
{
	/// <summary>
	/// Places an int and a float at the same offset, so NextDown can read and step a float's IEEE
	/// 754 bit pattern as an integer.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	private struct FloatIntUnion
	{
		[FieldOffset(0)]
		public int i;

		[FieldOffset(0)]
		public float f;
	}

	/// <summary>
	/// Tracks the expected total of work (overall) against the finished work (current). Add raises
	/// the total while ProcessLighting plans its passes, and the parallel workers call AddProcessed
	/// as items finish; both go through Fixed.AtomicAdd.
	/// </summary>
	private class Progress
	{
		private static object exclusive = new object();

		private Fixed current;

		private Fixed overall;

		public Progress()
		{
			Reset();
		}

		/// <summary>
		/// Called at the start of each ProcessLighting and ProcessSunRays run, so totals from an
		/// earlier run do not carry over.
		/// </summary>
		public void Reset()
		{
			overall = (Fixed)(int)lg.dvv(6);
			current = (Fixed)(int)lg.dvv(6);
		}

		public void Add(Fixed value)
		{
			overall.AtomicAdd(value);
		}

		public void AddProcessed(Fixed value)
		{
			current.AtomicAdd(value);
		}

		public void Current()
		{
		}
	}

	/// <summary>
	/// Selects which occlusion pass ProcessLighting runs: CalculateRayTracedAmbientOcclusion for
	/// Raytraced, CalculateScaleSpaceAmbientOcclusion for Hybrid.
	/// </summary>
	public enum AmbientOcclusionModel
	{
		Raytraced,
		Hybrid
	}

	/// <summary>
	/// Start position and per-step deltas of one shadow scan line, so CalculateSkyShadow can queue
	/// a sample's lines as separate parallel items.
	/// </summary>
	private struct SunRayParameters
	{
		public Fixed x;

		public Fixed y;

		public Fixed dx;

		public Fixed dy;

		public float dz;

		public SunRayParameters(Fixed x, Fixed y, Fixed dx, Fixed dy, float dz)
		{
			this.x = x;
			this.y = y;
			this.dx = dx;
			this.dy = dy;
			this.dz = dz;
		}
	}

	private struct RaySample
	{
		public float landscape;

		public bool shadow;

		public float x;

		public float y;
	}

	/// <summary>
	/// Sky color derived by UpdateSunDirection and used by the AutomaticColors setter. The setter
	/// does not recompute it.
	/// </summary>
	private Vector3 ambientColorAuto;

	/// <summary>
	/// One occlusion value per cell (resolution * resolution). It may be a caller-supplied array
	/// adopted by reference in ProcessLighting.
	/// </summary>
	public float[] AmbientOcclusion;

	public AmbientOcclusionModel aoModel;

	private bool automaticColors;

	private Vector3 betaRayleigh;

	/// <summary>
	/// Set by ProcessLighting. The occlusion jobs trace only sky bins whose Z exceeds -cosMax, so
	/// this must be set before they run.
	/// </summary>
	private float cosMax;

	public float[] DiffuseLight;

	/// <summary>
	/// resolution as a Fixed. Scan lines use it to wrap coordinates and to pick their starting
	/// edge, so it is reset whenever a pass changes resolution.
	/// </summary>
	private Fixed fixResolution;

	private float[] fresnel;

	/// <summary>
	/// The grid the current pass samples. The reduced-resolution passes point it at a coarser layer
	/// and put the caller's array back at the end.
	/// </summary>
	private float[] heightmap;

	/// <summary>
	/// Upper bound on terrain height used by the RaytracePath methods to end a ray once it is above
	/// all terrain.
	/// </summary>
	private float heightmapMax;

	private float heightmapMin;

	/// <summary>
	/// Composed sun and sky light: lg.dvv(2) floats per cell, with X, Y and Z written per cell.
	/// Allocated only while null.
	/// </summary>
	public float[] Light;

	/// <summary>
	/// Upper clamp for sampling coordinates in GetHeightmapValue. It is recomputed every time
	/// resolution changes.
	/// </summary>
	private float maxb;

	/// <summary>
	/// Per-cell surface normals from CalculateNormals, read by the diffuse, specular, occlusion and
	/// compose steps.
	/// </summary>
	private Vector3[] normals;

	/// <summary>
	/// Per-cell hit counters filled with Interlocked calls during sweeps and converted to floats by
	/// each job's ResolvePhotons. Each pass reallocates it at the current resolution.
	/// </summary>
	private int[] photonMap;

	private Progress progress;

	/// <summary>
	/// Blend weight between the diffuse term and specularLight in the specular composition.
	/// </summary>
	private float rockFresnelFactorBase;

	/// <summary>
	/// Per-cell shadow or sun-ray exposure from the sweep passes. ComposeRow multiplies the sun
	/// term by it when hasShadows is set.
	/// </summary>
	public float[] ShadowMap;

	/// <summary>
	/// Specular-path composed light with the same layout as Light. Allocated only when null and
	/// specular is on.
	/// </summary>
	public float[] Shiny;

	/// <summary>
	/// Number of light directions in the current sweep. Several passes overwrite it, so each sets
	/// it before building its normalizing coefficient.
	/// </summary>
	private int SoftShadowSamples;

	/// <summary>
	/// Per-cell highlight term from SpecularJob, blended into Shiny by ComposeRow.
	/// </summary>
	private float[] specularLight;

	private float sunAzimuth;

	private float sunElevation;

	private Vector3 sunColorAuto;

	/// <summary>
	/// Unit vector toward the sun, built by SphericalToVector in UpdateSunDirection.
	/// </summary>
	private Vector3 sunDirection;

	/// <summary>
	/// Width / (Height * resolution): scales a ray's vertical component so heights and horizontal
	/// cell steps share units. It depends on resolution, so it is recomputed after every resolution
	/// change.
	/// </summary>
	private float zCoeff;

	/// <summary>
	/// Backing fields for the public settings below. The properties store and return them without
	/// checks, and nothing is recomputed until a pass or UpdateSunDirection reads them.
	/// </summary>
	private float bhdrWhitePoint;

	private bool bautoExposure;

	private float bozone;

	private float bdesaturation;

	private bool benableDiffuse;

	private bool benableAmbient;

	private bool benableDirectionalShadow;

	private bool benableAmbientOcclusion;

	private float balbedo;

	private int bresolution;

	private int bshadowQuality;

	private float bsoftShadowsBlur;

	private float batmosphereDensity;

	private Vector3 bskyColor;

	private Vector3 bsunColor;

	private Vector3 beffectiveSkyColor;

	private Vector3 beffectiveSunColor;

	private float baoDistance;

	private float bexposure;

	private bool btoneMapping;

	private float bsunAmount;

	private float bskyAmount;

	private int bhybridQuality;

	private int bhybridLayers;

	private int braytracedQuality;

	private float bintensity;

	private float bbias;

	private bool benableSpecular;

	private Vector3 bwavelengths;

	private float bhaze;

	public float hdrWhitePoint
	{
		get
		{
			return bhdrWhitePoint;
		}
		set
		{
			bhdrWhitePoint = value;
		}
	}

	public bool autoExposure
	{
		get
		{
			return bautoExposure;
		}
		set
		{
			bautoExposure = value;
		}
	}

	public float ozone
	{
		get
		{
			return bozone;
		}
		set
		{
			bozone = value;
		}
	}

	public float desaturation
	{
		get
		{
			return bdesaturation;
		}
		set
		{
			bdesaturation = value;
		}
	}

	public bool diffuse
	{
		get
		{
			return benableDiffuse;
		}
		set
		{
			benableDiffuse = value;
		}
	}

	public bool ambient
	{
		get
		{
			return benableAmbient;
		}
		set
		{
			benableAmbient = value;
		}
	}

	public bool hasShadows
	{
		get
		{
			return benableDirectionalShadow;
		}
		set
		{
			benableDirectionalShadow = value;
		}
	}

	public bool hasAmbientOcclusion
	{
		get
		{
			return benableAmbientOcclusion;
		}
		set
		{
			benableAmbientOcclusion = value;
		}
	}

	/// <summary>
	/// Switching the mode selects the cached automatic colors or the manual colors at once. The
	/// automatic values come from the last UpdateSunDirection call.
	/// </summary>
	public bool AutomaticColors
	{
		get
		{
			return automaticColors;
		}
		set
		{
			automaticColors = value;
			if (automaticColors)
			{
				effectiveSunColor = sunColorAuto;
				effectiveSkyColor = ambientColorAuto;
			}
			else
			{
				effectiveSunColor = sunColor;
				effectiveSkyColor = skyColor * lg.dvx(2);
			}
		}
	}

	public float albedo
	{
		get
		{
			return balbedo;
		}
		set
		{
			balbedo = value;
		}
	}

	public AmbientOcclusionModel modelAO
	{
		get
		{
			return aoModel;
		}
		set
		{
			aoModel = value;
		}
	}

	/// <summary>
	/// Private setter: only this class changes it. The occlusion and sun-ray passes shift it down
	/// for a coarser layer and shift it back.
	/// </summary>
	public int resolution
	{
		get
		{
			return bresolution;
		}
		private set
		{
			bresolution = value;
		}
	}

	public int shadowQuality
	{
		get
		{
			return bshadowQuality;
		}
		set
		{
			bshadowQuality = value;
		}
	}

	public float softShadowsBlur
	{
		get
		{
			return bsoftShadowsBlur;
		}
		set
		{
			bsoftShadowsBlur = value;
		}
	}

	public float atmosphereDensity
	{
		get
		{
			return batmosphereDensity;
		}
		set
		{
			batmosphereDensity = value;
		}
	}

	public Vector3 skyColor
	{
		get
		{
			return bskyColor;
		}
		set
		{
			bskyColor = value;
		}
	}

	public Vector3 sunColor
	{
		get
		{
			return bsunColor;
		}
		set
		{
			bsunColor = value;
		}
	}

	/// <summary>
	/// Written only by AutomaticColors and UpdateSunDirection. ComposeRow multiplies ambient light
	/// by it.
	/// </summary>
	public Vector3 effectiveSkyColor
	{
		get
		{
			return beffectiveSkyColor;
		}
		private set
		{
			beffectiveSkyColor = value;
		}
	}

	public Vector3 effectiveSunColor
	{
		get
		{
			return beffectiveSunColor;
		}
		private set
		{
			beffectiveSunColor = value;
		}
	}

	public float aoDistance
	{
		get
		{
			return baoDistance;
		}
		set
		{
			baoDistance = value;
		}
	}

	public float exposure
	{
		get
		{
			return bexposure;
		}
		set
		{
			bexposure = value;
		}
	}

	public bool toneMapping
	{
		get
		{
			return btoneMapping;
		}
		set
		{
			btoneMapping = value;
		}
	}

	public float sunAmount
	{
		get
		{
			return bsunAmount;
		}
		set
		{
			bsunAmount = value;
		}
	}

	public float skyAmount
	{
		get
		{
			return bskyAmount;
		}
		set
		{
			bskyAmount = value;
		}
	}

	public int hybridQuality
	{
		get
		{
			return bhybridQuality;
		}
		set
		{
			bhybridQuality = value;
		}
	}

	public int hybridLayers
	{
		get
		{
			return bhybridLayers;
		}
		set
		{
			bhybridLayers = value;
		}
	}

	public int raytracedQuality
	{
		get
		{
			return braytracedQuality;
		}
		set
		{
			braytracedQuality = value;
		}
	}

	public float intensity
	{
		get
		{
			return bintensity;
		}
		set
		{
			bintensity = value;
		}
	}

	public float bias
	{
		get
		{
			return bbias;
		}
		set
		{
			bbias = value;
		}
	}

	public bool specular
	{
		get
		{
			return benableSpecular;
		}
		set
		{
			benableSpecular = value;
		}
	}

	public Vector3 wavelengths
	{
		get
		{
			return bwavelengths;
		}
		set
		{
			bwavelengths = value;
		}
	}

	public float haze
	{
		get
		{
			return bhaze;
		}
		set
		{
			bhaze = value;
		}
	}

	/// <summary>
	/// Loads defaults from the lg table, then derives the sun direction and colors.
	/// atmosphereDensity, haze, wavelengths and ozone are assigned before UpdateSunDirection
	/// because it reads them.
	/// </summary>
	public Lighting(int resolution)
	{
		automaticColors = (uint)lg.dvv(7) != 0;
		rockFresnelFactorBase = lg.dvx(5);
		bhdrWhitePoint = lg.dvx(1);
		bozone = lg.dvx(74);
		bdesaturation = lg.dvx(17);
		benableDiffuse = (uint)lg.dvv(7) != 0;
		benableAmbient = (uint)lg.dvv(7) != 0;
		benableDirectionalShadow = (uint)lg.dvv(7) != 0;
		benableAmbientOcclusion = (uint)lg.dvv(7) != 0;
		balbedo = lg.dvx(2);
		bshadowQuality = lg.dvv(12);
		bsoftShadowsBlur = lg.dvx(2);
		baoDistance = lg.dvx(71);
		bexposure = lg.dvx(1);
		btoneMapping = (uint)lg.dvv(7) != 0;
		bhybridQuality = lg.dvv(2);
		bhybridLayers = lg.dvv(3);
		braytracedQuality = lg.dvv(3);
		bintensity = lg.dvx(1);
		progress = new Progress();
		this.resolution = resolution;
		atmosphereDensity = lg.dvx(75);
		haze = lg.dvx(76);
		wavelengths = new Vector3(lg.dvx(77), lg.dvx(78), lg.dvx(79));
		skyColor = new Vector3(lg.dvx(2), lg.dvx(80), lg.dvx(1));
		sunColor = new Vector3(lg.dvx(1), lg.dvx(14), lg.dvx(53));
		sunElevation = lg.dvx(11);
		sunAzimuth = lg.dvx(8);
		UpdateSunDirection(sunAzimuth, sunElevation);
	}

	/// <summary>
	/// Blends each channel with its neighbours in proportion to desaturation: X mixes with Y, Y
	/// with both X and Z, and Z with Y.
	/// </summary>
	private Vector3 sunLightSaturation(Vector3 s)
	{
		return new Vector3(s.X * (lg.dvx(1) - desaturation) + s.Y * desaturation, s.X * desaturation + s.Y * (lg.dvx(1) - lg.dvx(0) * desaturation) + s.Z * desaturation, s.Y * desaturation + s.Z * (lg.dvx(1) - desaturation));
	}

	/// <summary>
	/// Splits h into a whole part passed as time and a fractional part scaled by lg.dvx(44). For
	/// example, 172.5 gives time 172 and 0.5 * lg.dvx(44). Truncation goes toward zero, so -1.25
	/// gives time -1 and fraction -0.25.
	/// </summary>
	public static void FromSphericalToCartesian(float w, float h, out float azimuth, out float elevation)
	{
		SphericalToCartesian(w, (int)h, (h - (float)(int)h) * lg.dvx(44), out azimuth, out elevation);
	}

	/// <summary>
	/// Has the form of the standard solar position equations. num2 is w in radians, num3 is a
	/// sinusoidal function of time, and y is an angle linear in actualElevation. num converts
	/// inputs to radians and dividing by it converts the results back.
	/// </summary>
	public static void SphericalToCartesian(float w, int time, float actualElevation, out float s, out float e)
	{
		float num = lg.dvx(12);
		float num2 = w * num;
		float num3 = lg.dvx(81) * MathF.Sin(lg.dvx(82) * (lg.dvx(83) + time) * num) * num;
		float num4 = lg.dvx(10) * (actualElevation - lg.dvx(37));
		float y = num4 * num;
		// The arcsine of sin(num3)sin(num2) + cos(num3)cos(num2)cos(y) gives the elevation e.
		float num5 = MathF.Asin(MathF.Sin(num3) * MathF.Sin(num2) + MathF.Cos(num3) * MathF.Cos(num2) * MathF.Cos(y));
		e = num5 / num;
		// When num4 equals lg.dvx(8), s is set directly and the acos below is skipped.
		if (num4 == lg.dvx(8))
		{
			s = lg.dvx(84);
			return;
		}
		// acos only returns the upper half-turn. For num4 above lg.dvx(8), s is mirrored as
		// lg.dvx(85) - s so both sides of the reference are covered.
		float num6 = MathF.Acos((MathF.Sin(num3) * MathF.Cos(num2) - MathF.Cos(num3) * MathF.Sin(num2) * MathF.Cos(y)) / MathF.Cos(num5));
		s = num6 / num;
		if (num4 > lg.dvx(8))
		{
			s = lg.dvx(85) - s;
		}
	}

	/// <summary>
	/// Builds (sin a, -cos a, tan e), with angles scaled by lg.dvx(12), and normalizes it, so the
	/// horizontal part points along the azimuth and the Z to horizontal ratio is tan(elevation).
	/// </summary>
	private Vector3 SphericalToVector(float azimuth, float elevation)
	{
		return Vector3.Normalize(new Vector3(MathF.Sin(lg.dvx(12) * azimuth), 0f - MathF.Cos(lg.dvx(12) * azimuth), MathF.Tan(lg.dvx(12) * elevation)));
	}

	/// <summary>
	/// Stores the sun angles, rebuilds sunDirection, and derives the automatic sun and sky colors
	/// from atmosphereDensity, wavelengths, ozone and haze. Call it again after changing any of
	/// those, since their setters only store values.
	/// </summary>
	public void UpdateSunDirection(float sunAsimuth, float sunElevation)
	{
		sunAzimuth = sunAsimuth;
		// This single elevation value is replaced by lg.dvx(86) before use.
		if (sunElevation == lg.dvx(19))
		{
			sunElevation = lg.dvx(86);
		}
		this.sunElevation = sunElevation;
		sunDirection = SphericalToVector(sunAzimuth, sunElevation);
		Vector3 vector = new Vector3(atmosphereDensity);
		Vector3 vector2 = wavelengths * lg.dvx(87);
		// Squaring twice raises each scaled wavelength to the fourth power, so betaRayleigh is
		// density / (lg.dvx(87) * wavelength)^4 per channel.
		vector2 *= vector2;
		vector2 *= vector2;
		betaRayleigh = vector / vector2;
		float num = MathF.Sin(lg.dvx(12) * this.sunElevation);
		// num2 is a path-length factor computed from sin(elevation) in the form 1 / (s +
		// a·exp(b·s)).
		float num2 = lg.dvx(1) / (num + lg.dvx(88) * MathF.Exp(lg.dvx(89) * num));
		// Values above lg.dvx(11) are compressed with tanh. The result continues with slope one at
		// the threshold but stays within |lg.dvx(90)| above it.
		num2 = ((!(num2 > lg.dvx(11))) ? num2 : (lg.dvx(11) + lg.dvx(90) * MathF.Tanh((num2 - lg.dvx(11)) / lg.dvx(90))));
		num2 *= lg.dvx(53);
		// Each channel is attenuated as exp(-num2 * beta), so channels with larger betaRayleigh
		// lose more.
		sunColorAuto = new Vector3(MathF.Exp((0f - num2) * betaRayleigh.X), MathF.Exp((0f - num2) * betaRayleigh.Y), MathF.Exp((0f - num2) * betaRayleigh.Z));
		float num3 = lg.dvx(3);
		float num4 = lg.dvx(91);
		float num5 = lg.dvx(49);
		// num6 is a second path factor in the same form, used for the sky. vector3 and vector4 are
		// the ozone terms for the sky and sun paths.
		float num6 = lg.dvx(0) + lg.dvx(92) / ((lg.dvx(93) + num) * lg.dvx(2) + lg.dvx(76) * MathF.Exp(lg.dvx(89) * (lg.dvx(93) + num) * lg.dvx(2)));
		Vector3 vector3 = new Vector3(MathF.Exp((0f - ozone) * lg.dvx(94) * (num6 + num2)), MathF.Exp((0f - ozone) * (num6 + num2)), lg.dvx(1));
		Vector3 vector4 = new Vector3(MathF.Exp((0f - ozone) * lg.dvx(94) * num2), MathF.Exp((0f - ozone) * num2), lg.dvx(1));
		sunColorAuto *= vector4;
		float num7 = atmosphereDensity / lg.dvx(95);
		num6 = lg.dvx(96) * num6 / (lg.dvx(1) + num6 * num7);
		// vector5 is sky transmittance per channel over num6 with Rayleigh plus haze extinction.
		// Its complement, right, is scattered light, and vector6 adds an extra share of it.
		Vector3 vector5 = new Vector3(MathF.Exp(lg.dvx(97) * num6 * (betaRayleigh.X + num5 * haze)), MathF.Exp(lg.dvx(97) * num6 * (betaRayleigh.Y + num5 * haze)), MathF.Exp(lg.dvx(97) * num6 * (betaRayleigh.Z + num5 * haze)));
		Vector3 right = Vector3.One - vector5;
		Vector3 vector6 = right * (betaRayleigh + new Vector3(num5 * haze)) * new Vector3(lg.dvx(98));
		vector6 *= new Vector3(MathF.Exp((0f - num6) * num3));
		Vector3 left = right + vector6;
		left *= new Vector3(MathF.Exp((0f - num4) * num6 * betaRayleigh.X), MathF.Exp((0f - num4) * num6 * betaRayleigh.Y), MathF.Exp((0f - num4) * num6 * betaRayleigh.Z));
		left *= vector3;
		// Normalizes the sun color by its X channel unless that channel equals lg.dvx(8), so it
		// carries hue while sunAmount sets strength.
		if (sunColorAuto.X != lg.dvx(8))
		{
			sunColorAuto /= sunColorAuto.X;
		}
		// Scales the sky color by its brightest channel, skipping the divide when that maximum
		// equals lg.dvx(8).
		float num8 = Math.Max(left.X, Math.Max(left.Y, left.Z));
		if (num8 != lg.dvx(8))
		{
			left /= num8;
		}
		// Applies a brightness from the elevation path factor, lowered as haze grows.
		left *= MathF.Exp(lg.dvx(99) * (lg.dvx(1) / (num + lg.dvx(100) * MathF.Exp(lg.dvx(89) * num))) + lg.dvx(101) - num5 * haze * lg.dvx(0));
		if (automaticColors)
		{
			effectiveSunColor = sunColorAuto;
			effectiveSkyColor = left;
		}
		else
		{
			effectiveSunColor = sunColor;
			effectiveSkyColor = skyColor;
		}
		// Runs for both modes, so manual skyColor is also scaled by lg.dvx(102) here. The
		// AutomaticColors setter uses a different factor.
		effectiveSkyColor *= lg.dvx(102);
	}

	/// <summary>
	/// After the call _ao refers to AmbientOcclusion. That is the reused input, a freshly computed
	/// array, or, when occlusion is off, whatever an earlier run left (possibly null).
	/// </summary>
	public void ProcessLighting(float[] heightmap, float[] texture, ref float[] _ao)
	{
		ProcessLighting(heightmap, texture, _ao);
		_ao = AmbientOcclusion;
	}

	/// <summary>
	/// Runs the full lighting pipeline for one heightmap. texture, when given, has the same
	/// per-cell layout as Light. A non-null _ao whose length is resolution * resolution replaces
	/// the occlusion pass.
	/// </summary>
	public void ProcessLighting(float[] heightmap, float[] texture, float[] _ao = null)
	{
		LightComposer composer = new LightComposer();
		composer.owner = this;
		composer.texture = texture;
		// The totals added below must stay in step with the AddProcessed calls the workers make
		// during the passes.
		progress.Reset();
		if (diffuse)
		{
			progress.Add(Fixed.One);
			if (hasShadows)
			{
				progress.Add((Fixed)NumSkyShadowSamples(shadowQuality));
			}
		}
		// Occlusion work is only counted when it will actually be computed, matching the reuse
		// check further down.
		if (ambient && hasAmbientOcclusion && (_ao == null || _ao.Length != resolution * resolution))
		{
			int num = lg.dvv(6);
			float num2 = lg.dvx(1);
			switch (aoModel)
			{
			case AmbientOcclusionModel.Raytraced:
				num = raytracedQuality;
				num2 = lg.dvx(1);
				break;
			case AmbientOcclusionModel.Hybrid:
				progress.Add((Fixed)lg.dvv(42));
				num = hybridQuality;
				// For Hybrid, the shift by hybridLayers - lg.dvv(7), masked with lg.dvv(10), and
				// the squaring shrink the estimate with the number of layers. This matches the
				// reduced grid that CalculateScaleSpaceAmbientOcclusion traces.
				num2 = ((hybridLayers > lg.dvv(7)) ? (lg.dvx(1) / (float)(lg.dvv(7) << (hybridLayers - lg.dvv(7) & lg.dvv(10)))) : lg.dvx(1));
				num2 *= num2;
				break;
			}
			progress.Add((Fixed)(SphereTessellation.clb(num) * num2));
		}
		progress.Add((Fixed)lg.dvv(3));
		// maxb and zCoeff depend on resolution and must be set before any sampling or ray
		// stepping.
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		_ = lg.dvx(1) / aoDistance;
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
		cosMax = lg.dvx(103);
		this.heightmap = heightmap;
		// Output arrays are created only when null, so an existing array is reused as is.
		if (Light == null)
		{
			Light = new float[resolution * resolution * lg.dvv(2)];
		}
		if (Shiny == null && specular)
		{
			Shiny = new float[resolution * resolution * lg.dvv(2)];
		}
		_ = DateTime.Now.Ticks;
		// Normals are needed first: the diffuse, specular, occlusion and compose steps all read
		// them.
		normals = CalculateNormals(heightmap);
		if (diffuse)
		{
			if (!specular)
			{
				CalculateDiffuseLight();
			}
			else
			{
				CalculateDiffuseSpecularLight();
			}
			progress.AddProcessed(Fixed.One);
			if (hasShadows)
			{
				CalculateSkyShadow();
			}
		}
		if (ambient && hasAmbientOcclusion)
		{
			// A supplied array of exactly resolution * resolution is adopted by reference rather
			// than copied, and later changes to AmbientOcclusion are visible to the caller.
			if (_ao == null || _ao.Length != resolution * resolution)
			{
				switch (aoModel)
				{
				case AmbientOcclusionModel.Raytraced:
					CalculateRayTracedAmbientOcclusion();
					break;
				case AmbientOcclusionModel.Hybrid:
					CalculateScaleSpaceAmbientOcclusion();
					break;
				}
				_ao = AmbientOcclusion;
			}
			else
			{
				AmbientOcclusion = _ao;
			}
		}
		// One accumulator slot per row, so the parallel rows never write the same element and need
		// no locking.
		composer.lSumRow = new double[resolution];
		composer.lWSumRow = new double[resolution];
		composer.sSumRow = new double[resolution];
		composer.sWSumRow = new double[resolution];
		Parallel.For(lg.dvv(6), resolution, composer.ComposeRow);
		progress.AddProcessed((Fixed)lg.dvv(3));
		// ComposeRow stored unexposed colors. The row sums are totalled serially here before
		// NormalizeRow applies one exposure to every row.
		if (autoExposure)
		{
			LightNormalizer normalizer = new LightNormalizer();
			normalizer.composer = composer;
			double num3 = lg.dvy(12);
			double num4 = lg.dvy(12);
			double num5 = lg.dvy(12);
			double num6 = lg.dvy(12);
			for (int i = lg.dvv(6); i < resolution; i += lg.dvv(7))
			{
				num3 += normalizer.composer.lSumRow[i];
				num4 += normalizer.composer.lWSumRow[i];
				if (specular)
				{
					num5 += normalizer.composer.sSumRow[i];
					num6 += normalizer.composer.sWSumRow[i];
				}
			}
			// lCoeff is lg.dvy(26) divided by the luminance-weighted mean luminance, sum(L²) /
			// sum(L). For two cells with luminance 1 and 3 that mean is (1+9)/(1+3) = 2.5, so
			// bright cells count more than a plain mean of 2 would.
			normalizer.lCoeff = (float)(lg.dvy(26) / (num3 / num4));
			normalizer.sCoeff = (float)(lg.dvy(26) / (num5 / num6));
			Parallel.For(lg.dvv(6), resolution, normalizer.NormalizeRow);
		}
		progress.Current();
	}

	/// <summary>
	/// Accumulates sun exposure over a range of times: builds jittered sun directions and energies
	/// between startAt and steps, sweeps them over a coarser layer of the heightmap, and blurs the
	/// refined result into ShadowMap.
	/// </summary>
	public void ProcessSunRays(float[] heightmap, int startAt, int steps, float latitude, float azimuthOffset)
	{
		SunRaysJob job = new SunRaysJob();
		job.owner = this;
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
		progress.Reset();
		this.heightmap = heightmap;
		// When startAt > steps the range wraps. For example, startAt 20 and steps 5 become 20 to 5
		// + lg.dvv(131).
		if (startAt > steps)
		{
			steps += lg.dvv(131);
		}
		SoftShadowSamples = steps - startAt + lg.dvv(7);
		// The span length n is mapped through lg.dvx(104) * n / (lg.dvx(0) + n), so the sample
		// count levels off toward lg.dvx(104) for long spans.
		SoftShadowSamples = (int)(lg.dvx(104) * (float)SoftShadowSamples / (lg.dvx(0) + (float)SoftShadowSamples));
		job.directions = new Vector3[SoftShadowSamples];
		job.energy = new float[SoftShadowSamples];
		float num = lg.dvx(77) * lg.dvx(87);
		num *= num;
		num *= num;
		// The sample energy uses lg.dvx(77), the constructor's default for wavelengths.X, not the
		// current wavelengths property.
		float num2 = atmosphereDensity / num;
		XorShift64Star xorShift64Star = new XorShift64Star();
		float num3 = lg.dvx(2);
		progress.Add((Fixed)SoftShadowSamples);
		for (int i = lg.dvv(6); i < SoftShadowSamples; i += lg.dvv(7))
		{
			// num3 carries a random offset from step to step, so each sample's time is jittered
			// within its slot.
			num3 = (xorShift64Star.qq() + num3) * lg.dvx(2);
			float sa;
			float sb;
			float num4 = (float)i + num3;
			float actualTime = (float)startAt + (float)(steps - startAt + lg.dvv(7)) * num4 / (float)SoftShadowSamples;
			FromSphericalToCartesian(latitude, actualTime, out sb, out sa);
			job.directions[i] = SphericalToVector(sb + azimuthOffset, sa);
			float num5 = MathF.Sin(lg.dvx(12) * sa);
			num5 = Math.Max(num5, lg.dvx(8));
			// Same path-factor form as in UpdateSunDirection. num5 is floored at lg.dvx(8) first,
			// and the energy is exp(-factor * num2).
			float num6 = lg.dvx(1) / (num5 + lg.dvx(88) * MathF.Exp(lg.dvx(89) * num5));
			job.energy[i] = MathF.Exp((0f - num6) * num2);
		}
		job.start = new Vector2(lg.dvx(2), lg.dvx(2));
		// The caller's heightmap is saved here and restored at the end, after the passes have
		// pointed this.heightmap at the coarse layer.
		float[] array = this.heightmap;
		SpectralLayerL spectralLayerL = new SpectralLayerL(this.heightmap, (Vector3[])null, resolution);
		// resolution now matches the coarser layer produced from the SpectralLayerL copy after
		// ckj. maxb, zCoeff, normals and fixResolution are rebuilt for it below.
		resolution >>= lg.dvv(7);
		spectralLayerL = new SpectralLayerL(spectralLayerL);
		spectralLayerL.ckj();
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
		this.heightmap = spectralLayerL.heightmap;
		ShadowMap = new float[resolution * resolution];
		normals = CalculateNormals(this.heightmap);
		photonMap = new int[resolution * resolution];
		job.aoPhotonMapNormCoeff = lg.dvx(50) / ((float)SoftShadowSamples * lg.dvx(105));
		fixResolution = (Fixed)resolution;
		this.heightmap = spectralLayerL.heightmap;
		// Every ray must finish before ResolvePhotons reads photonMap, which is why the two passes
		// are separate Parallel.For calls.
		Parallel.For(lg.dvv(6), SoftShadowSamples, job.CastRay);
		Parallel.For(lg.dvv(6), photonMap.Length, job.ResolvePhotons);
		// The coarse result is handed to the layer, resolution is shifted back, and ckt runs
		// before the previous layer's ao is box-blurred into the final ShadowMap.
		spectralLayerL.ao = ShadowMap;
		resolution <<= lg.dvv(7);
		spectralLayerL.ckt();
		spectralLayerL = spectralLayerL.previousLayer;
		ShadowMap = BoxBlur(spectralLayerL.ao, resolution);
		// Restores the full-resolution heightmap, maxb and zCoeff for later passes.
		this.heightmap = array;
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
		progress.Current();
	}

	/// <summary>
	/// Traces each sky bin from SphereTessellation.clc(raytracedQuality) at full resolution with
	/// weight lg.dvx(1), then turns the hit sums into AmbientOcclusion.
	/// </summary>
	private void CalculateRayTracedAmbientOcclusion()
	{
		RayTracedAOJob job = new RayTracedAOJob();
		job.owner = this;
		fixResolution = (Fixed)resolution;
		int value = raytracedQuality;
		job.skyBins = SphereTessellation.clc(value);
		int num = job.skyBins.Length;
		job.start = new Vector2(lg.dvx(2));
		AmbientOcclusion = new float[resolution * resolution];
		photonMap = new int[resolution * resolution];
		SoftShadowSamples = num;
		// Normalizes by the number of bins and lg.dvx(105), so the result is the average weighted
		// hit per bin.
		job.aoPhotonMapNormCoeff = lg.dvx(1) / ((float)SoftShadowSamples * lg.dvx(105));
		Parallel.For(lg.dvv(6), num, job.CastRay);
		Parallel.For(lg.dvv(6), photonMap.Length, job.ResolvePhotons);
	}

	/// <summary>
	/// Computes occlusion on a coarser layer and propagates it back up. It builds hybridLayers -
	/// lg.dvv(7) reduced SpectralLayerL levels, traces sky bins on the coarsest one, and walks back
	/// through previousLayer with cks.
	/// </summary>
	private void CalculateScaleSpaceAmbientOcclusion()
	{
		ScaleSpaceAOJob job = new ScaleSpaceAOJob();
		job.owner = this;
		int num = hybridQuality;
		job.skyBins = SphereTessellation.clc(num);
		int num2 = job.skyBins.Length;
		job.start = new Vector2(lg.dvx(2));
		int num3 = hybridLayers;
		SoftShadowSamples = num2;
		// The full-resolution heightmap and normals are saved here and restored at the end.
		float[] heightmap = this.heightmap;
		Vector3[] array = normals;
		SpectralLayerL spectralLayerL = new SpectralLayerL(this.heightmap, normals, resolution);
		job.currentLayer = spectralLayerL;
		float num4 = lg.dvx(1);
		// Each level shifts resolution right, and num4 is multiplied by lg.dvx(4), so
		// progressIncrement reflects how much the grid has shrunk.
		for (int i = lg.dvv(7); i < num3; i += lg.dvv(7))
		{
			resolution >>= lg.dvv(7);
			job.currentLayer = new SpectralLayerL(job.currentLayer);
			job.currentLayer.ckj();
			num4 *= lg.dvx(4);
		}
		progress.Add((Fixed)lg.dvv(2));
		job.progressIncrement = new Fixed(num4);
		this.heightmap = job.currentLayer.heightmap;
		// Normals are rebuilt for the coarse grid because UpdateShadowMapHQ reads them by cell
		// index at the current resolution.
		normals = CalculateNormals(this.heightmap);
		fixResolution = (Fixed)resolution;
		progress.Add((Fixed)lg.dvv(7));
		// Stores each cell's normal Z into the layer's normalCos before the sweep.
		Parallel.For(lg.dvv(6), resolution, job.StoreNormalCos);
		progress.Add((Fixed)lg.dvv(1));
		AmbientOcclusion = new float[resolution * resolution];
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		photonMap = new int[resolution * resolution];
		SoftShadowSamples = num2;
		job.aoPhotonMapNormCoeff = lg.dvx(1) / ((float)SoftShadowSamples * lg.dvx(105));
		Parallel.For(lg.dvv(6), num2, job.CastRay);
		Parallel.For(lg.dvv(6), photonMap.Length, job.ResolvePhotons);
		progress.Add((Fixed)lg.dvv(1));
		// The coarse occlusion is attached to the layer, and its heightmap is recorded as
		// heightmapLF before the upward walk.
		job.currentLayer.ao = AmbientOcclusion;
		job.currentLayer.heightmapLF = job.currentLayer.heightmap;
		// Each step shifts resolution back and calls cks on the current layer before moving to
		// previousLayer. The top layer's ao becomes AmbientOcclusion.
		for (int j = lg.dvv(7); j < num3; j += lg.dvv(7))
		{
			resolution <<= lg.dvv(7);
			job.currentLayer.cks();
			job.currentLayer = job.currentLayer.previousLayer;
		}
		progress.Add((Fixed)lg.dvv(1));
		this.heightmap = heightmap;
		normals = array;
		AmbientOcclusion = job.currentLayer.ao;
		maxb = NextDown(resolution - lg.dvv(7), lg.dvx(8));
		zCoeff = (float)Session.Terrain.Width / ((float)Session.Terrain.Height * (float)resolution);
	}

	/// <summary>
	/// Derives occlusion from local relief: the heightmap minus a weighted sum of four BGBlur.btq
	/// results with parameters proportional to resolution, mapped per cell through a curve and
	/// scaled by slope.
	/// </summary>
	private void CalculateDetailAmbientOcclusion()
	{
		DetailAOJob job = new DetailAOJob();
		job.owner = this;
		if (AmbientOcclusion == null)
		{
			AmbientOcclusion = new float[resolution * resolution];
		}
		BGBlur bGBlur = new BGBlur();
		float[] array = bGBlur.btq(heightmap, resolution, (float)resolution * lg.dvx(87), lg.dvv(2));
		float[] array2 = bGBlur.btq(heightmap, resolution, (float)resolution * lg.dvx(62), lg.dvv(2));
		float[] array3 = bGBlur.btq(heightmap, resolution, (float)resolution * lg.dvx(106), lg.dvv(2));
		float[] data = bGBlur.btq(heightmap, resolution, (float)resolution * lg.dvx(107), lg.dvv(2));
		array = ScaleV1(array, lg.dvx(4), resolution);
		array2 = ScaleV1(array2, lg.dvx(4), resolution);
		array3 = ScaleV1(array3, lg.dvx(4), resolution);
		data = ScaleV1(data, lg.dvx(4), resolution);
		// The four filtered maps, each scaled by lg.dvx(4), are summed pairwise and then together
		// before being subtracted from heightmap.
		float[] array4 = AddV1(array, array2, resolution);
		array3 = AddV1(array3, data, resolution);
		array4 = AddV1(array4, array3, resolution);
		job.details = SubtractV1(heightmap, array4, resolution);
		// aoCoeff scales the detail by the terrain's Height / Width ratio, so the same relief
		// gives the same response at any size.
		job.aoCoeff = lg.dvx(108) * (float)Session.Terrain.Height / (float)Session.Terrain.Width;
		job.angleNorm = new float[resolution * resolution];
		// All angles are written before ComputeOcclusion reads them, because the two Parallel.For
		// calls run one after the other.
		Parallel.For(lg.dvv(6), resolution, job.ComputeAngles);
		Parallel.For(lg.dvv(6), resolution, job.ComputeOcclusion);
	}

	/// <summary>
	/// Fills DiffuseLight with the clamped cosine between each normal and sunDirection, one row per
	/// parallel item.
	/// </summary>
	private void CalculateDiffuseLight()
	{
		if (DiffuseLight == null)
		{
			DiffuseLight = new float[resolution * resolution];
		}
		Parallel.For(lg.dvv(6), resolution, cdv);
	}

	/// <summary>
	/// Computes the diffuse term and a highlight term per cell in one pass.
	/// </summary>
	private void CalculateDiffuseSpecularLight()
	{
		SpecularJob job = new SpecularJob();
		job.owner = this;
		Vector3 right2 = new Vector3(lg.dvx(8), lg.dvx(8), lg.dvx(1));
		if (DiffuseLight == null)
		{
			DiffuseLight = new float[resolution * resolution];
		}
		if (specularLight == null)
		{
			specularLight = new float[resolution * resolution];
		}
		if (fresnel == null)
		{
			fresnel = new float[resolution * resolution];
		}
		// The highlight uses the normalized sum of sunDirection and the fixed vector right2 as its
		// half-vector.
		job.bisectorVector = Vector3.Normalize(sunDirection + right2);
		Parallel.For(lg.dvv(6), resolution, job.ComputeRow);
	}

	/// <summary>
	/// Returns -quality when quality is below lg.dvv(6). Otherwise it returns lg.dvv(7) + lg.dvv(2)
	/// * (lg.dvv(7) + quality) * quality, which grows with the square of quality. This must equal
	/// the number of directions CalculateSkyShadow writes for that quality.
	/// </summary>
	private int NumSkyShadowSamples(int quality)
	{
		if (quality < lg.dvv(6))
		{
			return -quality;
		}
		return lg.dvv(7) + lg.dvv(2) * (lg.dvv(7) + quality) * quality;
	}

	/// <summary>
	/// Builds a set of shadow directions and start offsets from shadowQuality, sweeps each across
	/// the grid, and converts the hit counts into ShadowMap.
	/// </summary>
	private void CalculateSkyShadow()
	{
		SkyShadowJob job = new SkyShadowJob();
		job.owner = this;
		int num = shadowQuality;
		// For this quality a fixed table of lg.dvv(42) start offsets is used, and every sample
		// uses the same sunDirection, so samples differ only in where their scan lines start.
		if (num == lg.dvv(132))
		{
			SoftShadowSamples = lg.dvv(42);
			Vector2[] starts = new Vector2[lg.dvv(42)];
			starts[lg.dvv(6)] = new Vector2(lg.dvx(54), lg.dvx(109));
			starts[lg.dvv(7)] = new Vector2(lg.dvx(110), lg.dvx(111));
			starts[lg.dvv(1)] = new Vector2(lg.dvx(109), lg.dvx(110));
			starts[lg.dvv(2)] = new Vector2(lg.dvx(112), lg.dvx(113));
			starts[lg.dvv(3)] = new Vector2(lg.dvx(111), lg.dvx(54));
			starts[lg.dvv(12)] = new Vector2(lg.dvx(114), lg.dvx(115));
			starts[lg.dvv(9)] = new Vector2(lg.dvx(115), lg.dvx(112));
			starts[lg.dvv(38)] = new Vector2(lg.dvx(113), lg.dvx(114));
			job.starts = starts;
			job.directions = new Vector3[SoftShadowSamples];
			for (int l = lg.dvv(6); l < SoftShadowSamples; l += lg.dvv(7))
			{
				job.directions[l] = sunDirection;
			}
		}
		else if (num == lg.dvv(61))
		{
			// Same idea with a smaller fixed table of lg.dvv(3) offsets.
			SoftShadowSamples = lg.dvv(3);
			Vector2[] starts = new Vector2[lg.dvv(3)];
			starts[lg.dvv(6)] = new Vector2(lg.dvx(116), lg.dvx(55));
			starts[lg.dvv(7)] = new Vector2(lg.dvx(55), lg.dvx(117));
			starts[lg.dvv(1)] = new Vector2(lg.dvx(118), lg.dvx(116));
			starts[lg.dvv(2)] = new Vector2(lg.dvx(117), lg.dvx(118));
			job.starts = starts;
			job.directions = new Vector3[SoftShadowSamples];
			for (int k = lg.dvv(6); k < SoftShadowSamples; k += lg.dvv(7))
			{
				job.directions[k] = sunDirection;
			}
		}
		else
		{
			// Otherwise it builds a disc of directions around the sun: one central sample, then
			// rings 1 to quality with lg.dvv(9) * i jittered samples each. The array sizes come
			// from NumSkyShadowSamples, so changing the ring layout without that formula overruns
			// or leaves slots unset.
			SoftShadowSamples = NumSkyShadowSamples(num);
			// num2 is how far each sample is pushed along sunDirection before normalizing. A
			// larger value pulls the directions closer to the sun. A blur equal to lg.dvx(8) uses
			// the fixed lg.dvx(120).
			float num2 = ((!(softShadowsBlur == lg.dvx(8))) ? MathF.Tan((lg.dvx(84) - softShadowsBlur) * lg.dvx(119)) : lg.dvx(120));
			job.directions = new Vector3[SoftShadowSamples];
			job.starts = new Vector2[SoftShadowSamples];
			// vector and vector2 are two unit axes perpendicular to sunDirection that span the
			// disc the offsets lie in.
			Vector3 vector = Vector3.Cross(sunDirection, Vector3.UnitZ);
			vector = Vector3.Normalize(vector);
			Vector3 vector2 = Vector3.Cross(sunDirection, vector);
			vector2 = Vector3.Normalize(vector2);
			XorShift64Star xorShift64Star = new XorShift64Star();
			int num3 = lg.dvv(6);
			job.starts[num3] = new Vector2(lg.dvx(2));
			Vector3[] obj = job.directions;
			int num4 = num3;
			num3 = num4 + lg.dvv(7);
			obj[num4] = sunDirection;
			int num5 = num;
			_ = new Vector3(lg.dvx(2));
			for (int i = lg.dvv(7); i <= num5; i += lg.dvv(7))
			{
				for (int j = lg.dvv(6); j < lg.dvv(9) * i; j += lg.dvv(7))
				{
					// The angle is the sample's slot in ring i plus random jitter, scaled by
					// lg.dvx(121).
					float num6 = ((float)j + lg.dvx(53) * xorShift64Star.qq()) / (float)i * lg.dvx(121);
					// The offset length i / quality grows ring by ring, so the outermost ring lies
					// at unit distance before num2 is added.
					Vector3 right = vector * (float)i * MathF.Cos(num6) / (float)num5 + vector2 * (float)i * MathF.Sin(num6) / (float)num5;
					Vector2 left = new Vector2(MathF.Cos(num6), MathF.Sin(num6));
					// The same angle is projected onto the square's boundary by
					// NormalizedToMaxAxis and then rotated, so each sample starts its scan lines
					// at a different offset.
					job.starts[num3] = RotateVector(NormalizedToMaxAxis(left)) * lg.dvx(2) + new Vector2(lg.dvx(2));
					right += sunDirection * num2;
					Vector3[] obj2 = job.directions;
					int num7 = num3;
					num3 = num7 + lg.dvv(7);
					obj2[num7] = Vector3.Normalize(right);
				}
			}
		}
		// ShadowMap and photonMap are recreated at the current resolution on every call.
		ShadowMap = new float[resolution * resolution];
		photonMap = new int[resolution * resolution];
		job.shadowPhotonMapNormCoeff = lg.dvx(1) / (float)SoftShadowSamples;
		fixResolution = (Fixed)resolution;
		// With at least one sample per processor, each sample becomes one parallel item that
		// sweeps all its lines. Otherwise CastSkyShadow expands every sample into one entry per
		// scan line, and those entries run in parallel.
		if (SoftShadowSamples >= Environment.ProcessorCount)
		{
			Parallel.For(lg.dvv(6), SoftShadowSamples, job.CastShadow);
		}
		else
		{
			SunRayBatchJob batch = new SunRayBatchJob();
			batch.shadowJob = job;
			batch.sunRaysParameters = new List<SunRayParameters>(SoftShadowSamples * lg.dvv(12));
			for (int m = lg.dvv(6); m < SoftShadowSamples; m += lg.dvv(7))
			{
				CastSkyShadow(batch.shadowJob.directions[m], batch.shadowJob.starts[m], ref batch.sunRaysParameters);
			}
			Parallel.For(lg.dvv(6), batch.sunRaysParameters.Count, batch.CastRay);
		}
		Parallel.For(lg.dvv(6), photonMap.Length, job.ResolvePhotons);
	}

	/// <summary>
	/// Marches a ray across the grid through a raw pointer to the heights. It returns lg.dvx(8) at
	/// the first cell whose height exceeds the ray and lg.dvx(1) if none does.
	/// </summary>
	private unsafe float RaytracePath(Vector3 direction, Vector3 starting_point, float* hm)
	{
		Vector3 vector = direction;
		Vector3 vector2 = Vector3.Abs(direction);
		// Dividing by the larger horizontal component makes each step advance one cell along the
		// dominant axis.
		if (vector2.X > vector2.Y)
		{
			vector /= vector2.X;
		}
		else
		{
			vector /= vector2.Y;
		}
		int num;
		// The step budget is the smallest of the cells left to the X edge, the cells left to the Y
		// edge, and the steps for an upward ray to reach heightmapMax. Past that height no terrain
		// can block it.
		if (vector.X > lg.dvx(8))
		{
			num = resolution - (int)starting_point.X - lg.dvv(7);
		}
		else
		{
			num = (int)starting_point.X - lg.dvv(7);
		}
		if (vector.Y > lg.dvx(8))
		{
			num = Math.Min(num, resolution - (int)starting_point.Y - lg.dvv(7));
		}
		else
		{
			num = Math.Min(num, (int)starting_point.Y - lg.dvv(7));
		}
		vector.Z *= zCoeff;
		num = Math.Min(num, (int)((heightmapMax - starting_point.Z) / vector.Z));
		while (num > lg.dvv(6))
		{
			starting_point += vector;
			// Height is read at the truncated cell, addressed in bytes as the cell index times
			// lg.dvv(3).
			if (*(float*)((nint)hm + (nint)(((int)starting_point.Y * resolution + (int)starting_point.X) * lg.dvv(3))) > starting_point.Z)
			{
				return lg.dvx(8);
			}
			num -= lg.dvv(7);
		}
		return lg.dvx(1);
	}

	/// <summary>
	/// Same march as RaytracePath, but with explicit bounds checks and interpolated heights from
	/// GetHeightmapValue.
	/// </summary>
	private unsafe float RaytracePathHq(Vector3 direction, Vector3 starting_point, float* hm)
	{
		Vector3 v = direction;
		Vector3 vector = Vector3.Abs(direction);
		if (vector.X > vector.Y)
		{
			v /= vector.X;
		}
		else
		{
			v /= vector.Y;
		}
		int num;
		if (v.X > lg.dvx(8))
		{
			num = resolution - (int)starting_point.X - lg.dvv(7);
		}
		else
		{
			num = (int)starting_point.X - lg.dvv(7);
		}
		if (v.Y > lg.dvx(8))
		{
			num = Math.Min(num, resolution - (int)starting_point.Y - lg.dvv(7));
		}
		else
		{
			num = Math.Min(num, (int)starting_point.Y - lg.dvv(7));
		}
		v.Z *= zCoeff;
		num = Math.Min(num, (int)((heightmapMax - starting_point.Z) / v.Z));
		while (num > lg.dvv(6))
		{
			starting_point += v;
			// A ray that leaves the grid counts as unblocked.
			if (starting_point.X < lg.dvx(8) || starting_point.Y < lg.dvx(8) || starting_point.X >= (float)resolution || starting_point.Y >= (float)resolution)
			{
				return lg.dvx(1);
			}
			if (GetHeightmapValue(starting_point.X, starting_point.Y) > starting_point.Z)
			{
				return lg.dvx(8);
			}
			num -= lg.dvv(7);
		}
		return lg.dvx(1);
	}

	/// <summary>
	/// Converts one light direction into resolution parallel scan lines. The direction is negated,
	/// its Z is scaled by zCoeff, and the vector is divided by its larger horizontal component.
	/// Each line starts on the grid edge matching the sign of the dominant axis, offset by
	/// starting_point, and GenerateSkyPhoton traces it.
	/// </summary>
	private void UpdateShadowMapLQ(Vector3 direction, Vector2 starting_point)
	{
		Fixed fixed2 = (Fixed)starting_point.X;
		Fixed fixed3 = (Fixed)starting_point.Y;
		Vector3 vector = -direction;
		vector.Z *= zCoeff;
		Vector3 vector2 = Vector3.Abs(direction);
		if (vector2.X > vector2.Y)
		{
			vector /= vector2.X;
			Fixed fixed4 = (Fixed)vector.Y;
			// A positive dominant component starts lines at the low edge stepping +Fixed.One.
			// Otherwise they start at fixResolution - Fixed.One stepping -Fixed.One.
			if (vector.X > lg.dvx(8))
			{
				for (int i = lg.dvv(6); i < resolution; i += lg.dvv(7))
				{
					GenerateSkyPhoton(fixed2, (Fixed)i + fixed3, Fixed.One, fixed4, vector.Z);
				}
			}
			else
			{
				for (int j = lg.dvv(6); j < resolution; j += lg.dvv(7))
				{
					GenerateSkyPhoton(fixResolution - Fixed.One + fixed2, (Fixed)j + fixed3, -Fixed.One, fixed4, vector.Z);
				}
			}
		}
		else
		{
			vector /= vector2.Y;
			Fixed fixed5 = (Fixed)vector.X;
			if (vector.Y > lg.dvx(8))
			{
				for (int k = lg.dvv(6); k < resolution; k += lg.dvv(7))
				{
					GenerateSkyPhoton((Fixed)k + fixed2, fixed3, fixed5, Fixed.One, vector.Z);
				}
				return;
			}
			for (int l = lg.dvv(6); l < resolution; l += lg.dvv(7))
			{
				GenerateSkyPhoton((Fixed)l + fixed2, fixResolution - Fixed.One + fixed3, fixed5, -Fixed.One, vector.Z);
			}
		}
	}

	/// <summary>
	/// Builds the same scan lines as UpdateShadowMapLQ but appends them to r instead of tracing
	/// them, so SunRayBatchJob can run the lines as separate parallel items.
	/// </summary>
	private void CastSkyShadow(Vector3 direction, Vector2 starting_point, ref List<SunRayParameters> r)
	{
		Fixed fixed2 = (Fixed)starting_point.X;
		Fixed fixed3 = (Fixed)starting_point.Y;
		Vector3 vector = -direction;
		vector.Z *= zCoeff;
		Vector3 vector2 = Vector3.Abs(direction);
		if (vector2.X > vector2.Y)
		{
			vector /= vector2.X;
			Fixed dy = (Fixed)vector.Y;
			if (vector.X > lg.dvx(8))
			{
				for (int i = lg.dvv(6); i < resolution; i += lg.dvv(7))
				{
					r.Add(new SunRayParameters(fixed2, (Fixed)i + fixed3, Fixed.One, dy, vector.Z));
				}
			}
			else
			{
				for (int j = lg.dvv(6); j < resolution; j += lg.dvv(7))
				{
					r.Add(new SunRayParameters(fixResolution - Fixed.One + fixed2, (Fixed)j + fixed3, -Fixed.One, dy, vector.Z));
				}
			}
			return;
		}
		vector /= vector2.Y;
		Fixed dx = (Fixed)vector.X;
		if (vector.Y > lg.dvx(8))
		{
			for (int k = lg.dvv(6); k < resolution; k += lg.dvv(7))
			{
				r.Add(new SunRayParameters((Fixed)k + fixed2, fixed3, dx, Fixed.One, vector.Z));
			}
			return;
		}
		for (int l = lg.dvv(6); l < resolution; l += lg.dvv(7))
		{
			r.Add(new SunRayParameters((Fixed)l + fixed2, fixResolution - Fixed.One + fixed3, dx, -Fixed.One, vector.Z));
		}
	}

	/// <summary>
	/// Same line setup as UpdateShadowMapLQ, but it traces with GenerateSkyPhotonHq and passes the
	/// direction and weight through for normal-weighted hits.
	/// </summary>
	private void UpdateShadowMapHQ(Vector3 direction, Vector2 starting_point, float weigth = 1f)
	{
		Fixed fixed2 = (Fixed)starting_point.X;
		Fixed fixed3 = (Fixed)starting_point.Y;
		Vector3 vector = -direction;
		vector.Z *= zCoeff;
		Vector3 vector2 = Vector3.Abs(direction);
		if (vector2.X > vector2.Y)
		{
			vector /= vector2.X;
			Fixed fixed4 = (Fixed)vector.Y;
			if (vector.X > lg.dvx(8))
			{
				for (int i = lg.dvv(6); i < resolution; i += lg.dvv(7))
				{
					GenerateSkyPhotonHq(fixed2, (Fixed)i + fixed3, Fixed.One, fixed4, vector.Z, direction, weigth);
				}
			}
			else
			{
				for (int j = lg.dvv(6); j < resolution; j += lg.dvv(7))
				{
					GenerateSkyPhotonHq(fixResolution - Fixed.One + fixed2, (Fixed)j + fixed3, -Fixed.One, fixed4, vector.Z, direction, weigth);
				}
			}
		}
		else
		{
			vector /= vector2.Y;
			Fixed fixed5 = (Fixed)vector.X;
			if (vector.Y > lg.dvx(8))
			{
				for (int k = lg.dvv(6); k < resolution; k += lg.dvv(7))
				{
					GenerateSkyPhotonHq((Fixed)k + fixed2, fixed3, fixed5, Fixed.One, vector.Z, direction, weigth);
				}
				return;
			}
			for (int l = lg.dvv(6); l < resolution; l += lg.dvv(7))
			{
				GenerateSkyPhotonHq((Fixed)l + fixed2, fixResolution - Fixed.One + fixed3, fixed5, -Fixed.One, vector.Z, direction, weigth);
			}
		}
	}

	/// <summary>
	/// Traces one scan line for resolution steps. h is the height of the shadow line carried along
	/// the scan: it drops by dz each step and is raised to the terrain wherever the terrain rises
	/// above it. Only cells whose terrain is strictly above h count a hit.
	/// </summary>
	private void GenerateSkyPhoton(Fixed x, Fixed y, Fixed dx, Fixed dy, float dz)
	{
		_ = lg.dvx(1) / (float)SoftShadowSamples;
		// h starts from the terrain one step behind the first cell, so the first cell is compared
		// with the surface it follows.
		float num = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
		float h = num;
		int num2 = resolution;
		while (num2 > lg.dvv(6))
		{
			num2 -= lg.dvv(7);
			// Positions that leave the grid wrap to the opposite side, and h is re-seeded from the
			// terrain behind the new position, so the shadow line does not carry across the seam.
			if (y < Fixed.Zero)
			{
				y += fixResolution;
				h = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			else if (y >= fixResolution)
			{
				y -= fixResolution;
				h = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			if (x < Fixed.Zero)
			{
				x += fixResolution;
				h = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			else if (x >= fixResolution)
			{
				x -= fixResolution;
				h = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			num = GetHeightmapValue((float)x, (float)y);
			if (h < num)
			{
				h = num;
				// Lines from different samples can hit the same cell at once, so the counter is
				// incremented with Interlocked.
				Interlocked.Increment(ref photonMap[resolution * y.Int + x.Int]);
			}
			x += dx;
			y += dy;
			h += dz;
		}
	}

	/// <summary>
	/// Same traversal as GenerateSkyPhoton, but it compares against the height stored at the
	/// integer cell and adds a weighted amount instead of one.
	/// </summary>
	private void GenerateSkyPhotonHq(Fixed x, Fixed y, Fixed dx, Fixed dy, float dz, Vector3 direction, float weigth = 1f)
	{
		float num = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
		float num2 = num;
		int num3 = resolution;
		while (num3 > lg.dvv(6))
		{
			num3 -= lg.dvv(7);
			if (y < Fixed.Zero)
			{
				y += fixResolution;
				num2 = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			else if (y >= fixResolution)
			{
				y -= fixResolution;
				num2 = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			if (x < Fixed.Zero)
			{
				x += fixResolution;
				num2 = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			else if (x >= fixResolution)
			{
				x -= fixResolution;
				num2 = GetHeightmapValue((float)(x - dx), (float)(y - dy)) + dz;
			}
			num = heightmap[resolution * y.Int + x.Int];
			if (num2 < num)
			{
				num2 = num;
				// The hit is weigth times the cosine between the cell normal and the direction,
				// scaled by lg.dvx(122) and truncated to an int, because photonMap holds integers.
				Interlocked.Add(ref photonMap[resolution * y.Int + x.Int], (int)(lg.dvx(122) * (weigth * Vector3.Dot(normals[resolution * y.Int + x.Int], direction))));
			}
			x += dx;
			y += dy;
			num2 += dz;
		}
	}

	/// <summary>
	/// Samples heightmap at a continuous position. It subtracts lg.dvx(2) from both coordinates,
	/// clamps each between lg.dvx(8) and maxb, and blends the four surrounding cells with weights
	/// from the fractional parts.
	/// </summary>
	private float GetHeightmapValue(float x, float y)
	{
		x -= lg.dvx(2);
		y -= lg.dvx(2);
		// maxb is one float step from resolution - lg.dvv(7) toward lg.dvx(8). So when that value
		// lies above lg.dvx(8), the truncated coordinate plus lg.dvv(7) still indexes inside the
		// row.
		if (x < lg.dvx(8))
		{
			x = lg.dvx(8);
		}
		else if (x > maxb)
		{
			x = maxb;
		}
		if (y < lg.dvx(8))
		{
			y = lg.dvx(8);
		}
		else if (y > maxb)
		{
			y = maxb;
		}
		int num = (int)y;
		int num2 = num + lg.dvv(7);
		int num3 = (int)x;
		int num4 = num3 + lg.dvv(7);
		float num5 = x - (float)num3;
		float num6 = y - (float)num;
		return (heightmap[resolution * num + num3] * (lg.dvx(1) - num5) + heightmap[resolution * num + num4] * num5) * (lg.dvx(1) - num6) + (heightmap[resolution * num2 + num3] * (lg.dvx(1) - num5) + heightmap[resolution * num2 + num4] * num5) * num6;
	}

	/// <summary>
	/// Returns the same interpolated value as GetHeightmapValue.
	/// </summary>
	private float GetHeightmapValueNearest(float x, float y)
	{
		return GetHeightmapValue(x, y);
	}

	/// <summary>
	/// Splats d into the four ShadowMap cells around (x, y) after the lg.dvx(2) offset, weighted by
	/// the fractional position. Indices are clamped, so positions past an edge add to the border
	/// cells.
	/// </summary>
	private void UpdateShadowMap(float x, float y, float d, Vector3 n)
	{
		x -= lg.dvx(2);
		y -= lg.dvx(2);
		int num = (int)y;
		int num2;
		int num3 = (int)x;
		if (num < lg.dvv(6))
		{
			num = lg.dvv(6);
			num2 = lg.dvv(7);
		}
		else if (num < resolution - lg.dvv(1))
		{
			num2 = num + lg.dvv(7);
		}
		else
		{
			num = resolution - lg.dvv(1);
			num2 = resolution - lg.dvv(7);
		}
		int num4;
		if (num3 < lg.dvv(6))
		{
			num3 = lg.dvv(6);
			num4 = lg.dvv(7);
		}
		else if (num3 < resolution - lg.dvv(1))
		{
			num4 = num3 + lg.dvv(7);
		}
		else
		{
			num3 = resolution - lg.dvv(1);
			num4 = resolution - lg.dvv(7);
		}
		float num5 = x - (float)num3;
		float num6 = y - (float)num;
		ShadowMap[resolution * num + num3] += d * (lg.dvx(1) - num5) * (lg.dvx(1) - num6);
		ShadowMap[resolution * num + num4] += d * num5 * (lg.dvx(1) - num6);
		ShadowMap[resolution * num2 + num3] += d * (lg.dvx(1) - num5) * num6;
		ShadowMap[resolution * num2 + num4] += d * num5 * num6;
	}

	/// <summary>
	/// Reads heightmap, not occlusion: it interpolates linearly along y within column x, with the
	/// same edge clamping as UpdateShadowMap.
	/// </summary>
	private float GetAO(int x, float y)
	{
		y -= lg.dvx(2);
		int num = (int)y;
		int num2;
		if (num < lg.dvv(6))
		{
			num = lg.dvv(6);
			num2 = lg.dvv(7);
		}
		else if (num < resolution - lg.dvv(1))
		{
			num2 = num + lg.dvv(7);
		}
		else
		{
			num = resolution - lg.dvv(1);
			num2 = resolution - lg.dvv(7);
		}
		float num3 = y - (float)num;
		return heightmap[resolution * num + x] * (lg.dvx(1) - num3) + heightmap[resolution * num2 + x] * num3;
	}

	/// <summary>
	/// Splits d between the two ShadowMap cells of column x that surround y. DecreaseShadowMap0
	/// with the same arguments removes exactly what this adds.
	/// </summary>
	private void IncreaseShadowMap0(int x, float y, float d)
	{
		y -= lg.dvx(2);
		int num = Math.Max(lg.dvv(6), (int)y);
		int num2 = Math.Min(num + lg.dvv(7), resolution - lg.dvv(7));
		float num3 = y - (float)num;
		ShadowMap[resolution * num + x] += d * (lg.dvx(1) - num3);
		ShadowMap[resolution * num2 + x] += d * num3;
	}

	private void DecreaseShadowMap0(int x, float y, float d)
	{
		y -= lg.dvx(2);
		int num = Math.Max(lg.dvv(6), (int)y);
		int num2 = Math.Min(num + lg.dvv(7), resolution - lg.dvv(7));
		float num3 = y - (float)num;
		ShadowMap[resolution * num + x] -= d * (lg.dvx(1) - num3);
		ShadowMap[resolution * num2 + x] -= d * num3;
	}

	/// <summary>
	/// Copies ShadowMap with BasicFunctions.ne into ShadowMap0 before the rows run, so each row can
	/// read the copy while ShadowMap is changed.
	/// </summary>
	private void CalculateShadowPenumbral()
	{
		PenumbraJob job = new PenumbraJob();
		job.owner = this;
		job.ShadowMap0 = BasicFunctions.ne(ShadowMap);
		Parallel.For(lg.dvv(6), resolution, job.cez);
	}

	/// <summary>
	/// Runs job.cfa per row with data as input and data1, a BasicFunctions.ne copy of data, as the
	/// result.
	/// </summary>
	private float[] BoxBlur(float[] data, int resolution)
	{
		BoxBlurJob job = new BoxBlurJob();
		job.data = data;
		job.resolution = resolution;
		job.data1 = BasicFunctions.ne(job.data);
		Parallel.For(lg.dvv(6), job.resolution, job.cfa);
		return job.data1;
	}

	private float[] BoxBlurX(float[] data, int resolution)
	{
		BoxBlurXJob job = new BoxBlurXJob();
		job.data = data;
		job.resolution = resolution;
		job.data1 = BasicFunctions.ne(job.data);
		Parallel.For(lg.dvv(6), job.resolution, job.cfb);
		return job.data1;
	}

	/// <summary>
	/// Builds one normal per element of data using the per-axis scale normalCoeff = (-Height,
	/// Height, Width / resolution). resolution must match the grid data holds.
	/// </summary>
	private Vector3[] CalculateNormals(float[] data)
	{
		NormalsJob job = new NormalsJob();
		job.owner = this;
		job.data = data;
		job._normals = new Vector3[job.data.Length];
		job.normalCoeff = new Vector3(0f - (float)Session.Terrain.Height, Session.Terrain.Height, (float)Session.Terrain.Width / (float)resolution);
		Parallel.For(lg.dvv(6), resolution, job.cfd);
		return job._normals;
	}

	/// <summary>
	/// Element-wise helpers: each splits the grid into rows processed in parallel and returns a new
	/// array the length of data1, with vectorSize floats per step.
	/// </summary>
	private float[] ScaleV1(float[] a, float b, int _res)
	{
		ScaleJob job = new ScaleJob();
		job.data1 = a;
		job.resolution = _res;
		job.amp = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.ScaleRow);
		return job.result;
	}

	private float[] SubtractV1(float[] a, float[] b, int _res)
	{
		SubtractJob job = new SubtractJob();
		job.data1 = a;
		job.resolution = _res;
		job.data2 = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.SubtractRow);
		return job.result;
	}

	private float[] AddV1(float[] a, float[] b, int _res)
	{
		AddJob job = new AddJob();
		job.data1 = a;
		job.resolution = _res;
		job.data2 = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.AddRow);
		return job.result;
	}

	private float[] MultV1(float[] a, float[] b, int _res)
	{
		MultiplyJob job = new MultiplyJob();
		job.data1 = a;
		job.resolution = _res;
		job.data2 = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.MultiplyRow);
		return job.result;
	}

	private float[] MaxV1(float[] a, float[] b, int _res)
	{
		MaxJob job = new MaxJob();
		job.data1 = a;
		job.resolution = _res;
		job.data2 = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.MaxRow);
		return job.result;
	}

	private float[] MinV1(float[] a, float[] b, int _res)
	{
		MinJob job = new MinJob();
		job.data1 = a;
		job.resolution = _res;
		job.data2 = b;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.MinRow);
		return job.result;
	}

	private float[] OneMinusV1(float[] a, int _res)
	{
		OneMinusJob job = new OneMinusJob();
		job.data1 = a;
		job.resolution = _res;
		job.result = new float[job.data1.Length];
		job.vectorSize = Vector<float>.Count;
		_ = job.data1.Length / job.vectorSize;
		Parallel.For(lg.dvv(6), job.resolution, job.OneMinusRow);
		return job.result;
	}

	/// <summary>
	/// Divides by the larger absolute component, moving the point onto the boundary of the
	/// axis-aligned square of half-width one. For example, (0.6, 0.8) becomes (0.75, 1).
	/// </summary>
	private Vector2 NormalizedToMaxAxis(Vector2 center)
	{
		Vector2 vector = Vector2.Abs(center);
		return center / Math.Max(vector.X, vector.Y);
	}

	/// <summary>
	/// Multiplies by a fixed two-by-two matrix in rotation form, with lg.dvx(123) on the diagonal
	/// and ±lg.dvx(124) off it.
	/// </summary>
	private Vector2 RotateVector(Vector2 a)
	{
		return new Vector2(lg.dvx(123) * a.X - lg.dvx(124) * a.Y, lg.dvx(124) * a.X + lg.dvx(123) * a.Y);
	}

	private float[] Slope(float[] data, int _resolution)
	{
		SlopeJob job = new SlopeJob();
		job.data = data;
		job.resolution = _resolution;
		job.slope = new float[job.data.Length];
		Parallel.For(lg.dvv(6), job.resolution, job.cfl);
		return job.slope;
	}

	/// <summary>
	/// Each row reduces to a vector of lane-wise extremes. Those row vectors are merged serially,
	/// and then the lanes are merged into the scalar max and min.
	/// </summary>
	private void findMinMax(float[] data, int _resolution, out float max, out float min)
	{
		MinMaxJob job = new MinMaxJob();
		job.data = data;
		job.resolution = _resolution;
		job.vectorSize = Vector<float>.Count;
		// min and max start from the opposite extremes, so any data value replaces them.
		min = lg.dvx(23);
		max = lg.dvx(24);
		job._vectorMax = new Vector<float>[job.resolution];
		job._vectorMin = new Vector<float>[job.resolution];
		Parallel.For(lg.dvv(6), job.resolution, job.FindRowMinMax);
		Vector<float> vector = new Vector<float>(lg.dvx(24));
		Vector<float> vector2 = new Vector<float>(lg.dvx(23));
		for (int i = lg.dvv(6); i < job.resolution; i += lg.dvv(7))
		{
			vector = Vector.Max(vector, job._vectorMax[i]);
			vector2 = Vector.Min(vector2, job._vectorMin[i]);
		}
		float[] destination = new float[job.vectorSize];
		float[] destination2 = new float[job.vectorSize];
		vector.CopyTo(destination);
		vector2.CopyTo(destination2);
		for (int j = lg.dvv(6); j < job.vectorSize; j += lg.dvv(7))
		{
			max = Math.Max(max, destination[j]);
			min = Math.Min(min, destination2[j]);
		}
	}

	/// <summary>
	/// Returns the float one representable step from x toward minimum, by adding or subtracting one
	/// on its bit pattern.
	/// </summary>
	public static float NextDown(float x, float minimum = float.MaxValue)
	{
		// NaN in either argument returns their sum, which IEEE arithmetic makes NaN.
		if (float.IsNaN(x) || float.IsNaN(minimum))
		{
			return x + minimum;
		}
		if (x == minimum)
		{
			return minimum;
		}
		FloatIntUnion floatIntUnion = default(FloatIntUnion);
		floatIntUnion.i = lg.dvv(6);
		floatIntUnion.f = x;
		// At lg.dvx(8), the bit pattern lg.dvv(7) gives the smallest magnitude, and its sign
		// follows minimum.
		if (x == lg.dvx(8))
		{
			floatIntUnion.i = lg.dvv(7);
			if (minimum > lg.dvx(8))
			{
				return floatIntUnion.f;
			}
			return 0f - floatIntUnion.f;
		}
		// For a finite nonzero float, adding one to the bit pattern moves it one step away from
		// zero and subtracting one moves it toward zero. The comparison picks the direction that
		// heads toward minimum.
		if (x > lg.dvx(8) == minimum > x)
		{
			floatIntUnion.i += lg.dvv(7);
		}
		else
		{
			floatIntUnion.i -= lg.dvv(7);
		}
		return floatIntUnion.f;
	}

	/// <summary>
	/// Assigns value to the array from index lg.dvv(6) in steps of lg.dvv(7).
	/// </summary>
	private void Fill<T0>(T0[] array, T0 value)
	{
		for (int i = lg.dvv(6); i < array.Length; i += lg.dvv(7))
		{
			array[i] = value;
		}
	}

	/// <summary>
	/// Atomic float addition with a compare-exchange retry loop. For example, if another thread
	/// changes target from 2 to 5 between the read and the exchange, CompareExchange returns 5 and
	/// the loop retries, writing 5 + value.
	/// </summary>
	public static void add(ref float target, float value)
	{
		float num = target;
		float value2;
		while (true)
		{
			float num2 = num;
			value2 = num2 + value;
			float num3 = Interlocked.CompareExchange(ref target, value2, num2);
			if (num3 == num2)
			{
				break;
			}
			num = num3;
		}
	}

	/// <summary>
	/// One row of CalculateDiffuseLight: the cosine between normal and sun, clamped below at
	/// lg.dvx(8). Each row writes its own slice of DiffuseLight.
	/// </summary>
	private void cdv(int i)
	{
		int num = i * resolution;
		for (int j = lg.dvv(6); j < resolution; j += lg.dvv(7))
		{
			float num2 = Vector3.Dot(normals[num + j], sunDirection);
			num2 = Math.Max(num2, lg.dvx(8));
			DiffuseLight[num + j] = num2;
		}
	}

	/// <summary>
	/// Per-row composition job for ProcessLighting. It combines texture or albedo with the diffuse,
	/// shadow, ambient and occlusion terms, and fills the per-row luminance sums that auto exposure
	/// needs.
	/// </summary>
	private sealed class LightComposer
	{
		public Lighting owner;

		public float[] texture;

		/// <summary>
		/// The sum arrays have one slot per row. lSumRow/lWSumRow are for Light and
		/// sSumRow/sWSumRow for Shiny.
		/// </summary>
		public double[] lSumRow;

		public double[] lWSumRow;

		public double[] sSumRow;

		public double[] sWSumRow;

		internal void ComposeRow(int row)
		{
			int index = row * owner.resolution;
			// Light, Shiny and texture hold lg.dvv(2) floats per cell, so each row owns a disjoint
			// slice. index walks the one-value-per-cell arrays.
			int lightIndex = row * owner.resolution * lg.dvv(2);
			for (int x = lg.dvv(6); x < owner.resolution; x += lg.dvv(7))
			{
				// Without a texture every cell uses the uniform albedo as its base color.
				Vector3 baseColor = (texture == null) ? new Vector3(owner.albedo) : new Vector3(texture[lightIndex], texture[lightIndex + lg.dvv(7)], texture[lightIndex + lg.dvv(1)]);
				Vector3 color = Vector3.Zero;
				if (owner.diffuse)
				{
					color = baseColor;
					color *= owner.DiffuseLight[index] * owner.effectiveSunColor * owner.sunAmount;
					if (owner.hasShadows)
					{
						// Shadows darken only the sun term, so shadowed cells still get sky light.
						color *= owner.ShadowMap[index];
					}
				}
				if (owner.ambient)
				{
					color += baseColor * owner.skyAmount * owner.effectiveSkyColor * (owner.hasAmbientOcclusion ? owner.AmbientOcclusion[index] : lg.dvx(1));
				}
				// With auto exposure the raw color is stored and its luminance is added to this
				// row's sums, weighted by the luminance itself. Exposure and tone mapping are left
				// to LightNormalizer.
				if (owner.autoExposure)
				{
					double luminance = color.X * lg.dvy(27) + color.Y * lg.dvy(28) + color.Z * lg.dvy(29);
					double weight = luminance;
					lSumRow[row] += weight * luminance;
					lWSumRow[row] += weight;
				}
				else
				{
					color *= owner.exposure;
					if (owner.toneMapping)
					{
						color = HDR2LDR.bxb(color, owner.hdrWhitePoint);
					}
				}
				owner.Light[lightIndex] = color.X;
				lightIndex += lg.dvv(7);
				owner.Light[lightIndex] = color.Y;
				lightIndex += lg.dvv(7);
				owner.Light[lightIndex] = color.Z;
				lightIndex += lg.dvv(7);
				if (owner.specular)
				{
					// Rewinds lightIndex so Shiny receives the same slots just written in Light.
					lightIndex -= lg.dvv(2);
					color = Vector3.Zero;
					if (owner.diffuse)
					{
						color = baseColor;
						// The sun term blends the diffuse color toward the flat specularLight
						// value by rockFresnelFactorBase.
						color = owner.effectiveSunColor * owner.sunAmount * Vector3.Lerp(color * owner.DiffuseLight[index], new Vector3(owner.specularLight[index]), owner.rockFresnelFactorBase);
						if (owner.hasShadows)
						{
							color *= owner.ShadowMap[index];
						}
					}
					if (owner.ambient)
					{
						// Occlusion here is also scaled by a term linear in the normal's Z.
						color += baseColor * owner.skyAmount * owner.effectiveSkyColor * (owner.hasAmbientOcclusion ? owner.AmbientOcclusion[index] * (lg.dvx(14) + owner.normals[index].Z * lg.dvx(46)) : lg.dvx(1));
					}
					// The whole specular color is reduced by lg.dvx(53) times the squared Z of
					// sunDirection.
					color *= lg.dvx(1) - lg.dvx(53) * (owner.sunDirection.Z * owner.sunDirection.Z);
					if (owner.autoExposure)
					{
						double luminance = color.X * lg.dvx(59) + color.Y * lg.dvx(60) + color.Z * lg.dvx(61);
						double weight = luminance;
						sSumRow[row] += weight * luminance;
						sWSumRow[row] += weight;
					}
					else
					{
						color *= owner.exposure;
						if (owner.toneMapping)
						{
							color = HDR2LDR.bxb(color, owner.hdrWhitePoint);
						}
					}
					owner.Shiny[lightIndex] = color.X;
					lightIndex += lg.dvv(7);
					owner.Shiny[lightIndex] = color.Y;
					lightIndex += lg.dvv(7);
					owner.Shiny[lightIndex] = color.Z;
					lightIndex += lg.dvv(7);
				}
				index += lg.dvv(7);
			}
		}
	}

	/// <summary>
	/// Second pass for auto exposure. It scales each row's stored colors by the global
	/// coefficients, then applies exposure and tone mapping as ComposeRow does without auto
	/// exposure.
	/// </summary>
	private sealed class LightNormalizer
	{
		public float lCoeff;

		public float sCoeff;

		public LightComposer composer;

		internal void NormalizeRow(int row)
		{
			Lighting owner = composer.owner;
			int lightIndex = row * owner.resolution * lg.dvv(2);
			for (int x = lg.dvv(6); x < owner.resolution; x += lg.dvv(7))
			{
				Vector3 color = new Vector3(owner.Light[lightIndex], owner.Light[lightIndex + lg.dvv(7)], owner.Light[lightIndex + lg.dvv(1)]);
				color *= lCoeff;
				color *= owner.exposure;
				if (owner.toneMapping)
				{
					color = HDR2LDR.bxb(color, owner.hdrWhitePoint);
				}
				owner.Light[lightIndex] = color.X;
				lightIndex += lg.dvv(7);
				owner.Light[lightIndex] = color.Y;
				lightIndex += lg.dvv(7);
				owner.Light[lightIndex] = color.Z;
				lightIndex += lg.dvv(7);
				if (owner.specular)
				{
					lightIndex -= lg.dvv(2);
					color = new Vector3(owner.Shiny[lightIndex], owner.Shiny[lightIndex + lg.dvv(7)], owner.Shiny[lightIndex + lg.dvv(1)]);
					color *= sCoeff;
					color *= owner.exposure;
					if (owner.toneMapping)
					{
						color = HDR2LDR.bxb(color, owner.hdrWhitePoint);
					}
					owner.Shiny[lightIndex] = color.X;
					lightIndex += lg.dvv(7);
					owner.Shiny[lightIndex] = color.Y;
					lightIndex += lg.dvv(7);
					owner.Shiny[lightIndex] = color.Z;
					lightIndex += lg.dvv(7);
				}
			}
		}
	}

	/// <summary>
	/// Parallel job for ProcessSunRays: each sample direction is swept with its energy as the
	/// weight, and the summed hits are scaled into ShadowMap.
	/// </summary>
	private sealed class SunRaysJob
	{
		public Vector3[] directions;

		public Lighting owner;

		public Vector2 start;

		public float[] energy;

		public float aoPhotonMapNormCoeff;

		internal void CastRay(int i)
		{
			// Only directions with Z above lg.dvx(125) are swept. Directions with both X and Y
			// equal to lg.dvx(8) are skipped, but progress is still reported.
			if (directions[i].Z > lg.dvx(125))
			{
				if (directions[i].X != lg.dvx(8) || directions[i].Y != lg.dvx(8))
				{
					owner.UpdateShadowMapHQ(directions[i], start, energy[i]);
				}
			}
			owner.progress.AddProcessed(Fixed.One);
		}

		internal void ResolvePhotons(int i)
		{
			owner.ShadowMap[i] = owner.photonMap[i] * aoPhotonMapNormCoeff;
		}
	}

	/// <summary>
	/// Parallel job for CalculateRayTracedAmbientOcclusion: one item per sky bin, then one per cell
	/// to resolve hits.
	/// </summary>
	private sealed class RayTracedAOJob
	{
		public Vector3[] skyBins;

		public Lighting owner;

		public Vector2 start;

		public float aoPhotonMapNormCoeff;

		internal void CastRay(int i)
		{
			// Only bins with Z above -cosMax and some horizontal component are traced.
			if (skyBins[i].Z > 0f - owner.cosMax)
			{
				if (skyBins[i].X != lg.dvx(8) || skyBins[i].Y != lg.dvx(8))
				{
					owner.UpdateShadowMapHQ(skyBins[i], start, lg.dvx(1));
				}
			}
			owner.progress.AddProcessed(Fixed.One);
		}

		internal void ResolvePhotons(int i)
		{
			// Hit sums are scaled and clamped below at lg.dvx(8).
			owner.AmbientOcclusion[i] = Math.Max(owner.photonMap[i] * aoPhotonMapNormCoeff, lg.dvx(8));
		}
	}

	/// <summary>
	/// Parallel job for CalculateScaleSpaceAmbientOcclusion, run against the coarsest layer.
	/// progressIncrement is the per-bin progress for that reduced grid.
	/// </summary>
	private sealed class ScaleSpaceAOJob
	{
		public Lighting owner;

		public SpectralLayerL currentLayer;

		public Vector3[] skyBins;

		public Vector2 start;

		public Fixed progressIncrement;

		public float aoPhotonMapNormCoeff;

		/// <summary>
		/// Copies each normal's Z into the layer's normalCos, row by row.
		/// </summary>
		internal void StoreNormalCos(int row)
		{
			int num = row * owner.resolution;
			for (int i = lg.dvv(6); i < owner.resolution; i += lg.dvv(7))
			{
				currentLayer.normalCos[num + i] = owner.normals[num + i].Z;
			}
		}

		internal void CastRay(int i)
		{
			if (skyBins[i].Z > 0f - owner.cosMax)
			{
				if (skyBins[i].X != lg.dvx(8) || skyBins[i].Y != lg.dvx(8))
				{
					owner.UpdateShadowMapHQ(skyBins[i], start, lg.dvx(1));
				}
			}
			owner.progress.AddProcessed(progressIncrement);
		}

		internal void ResolvePhotons(int i)
		{
			owner.AmbientOcclusion[i] = Math.Max(owner.photonMap[i] * aoPhotonMapNormCoeff, lg.dvx(8));
		}
	}

	/// <summary>
	/// Parallel job for CalculateDetailAmbientOcclusion. ComputeAngles must fill angleNorm before
	/// ComputeOcclusion reads it.
	/// </summary>
	private sealed class DetailAOJob
	{
		public Lighting owner;

		public float[] angleNorm;

		public float aoCoeff;

		public float[] details;

		internal void ComputeAngles(int row)
		{
			int num = row * owner.resolution;
			for (int i = lg.dvv(6); i < owner.resolution; i += lg.dvv(7))
			{
				// Stores the arcsine of the normal's Z, scaled by lg.dvx(126), as a per-cell
				// angle.
				angleNorm[num + i] = MathF.Asin(owner.normals[num + i].Z) * lg.dvx(126);
			}
		}

		internal void ComputeOcclusion(int row)
		{
			int num = row * owner.resolution;
			for (int i = lg.dvv(6); i < owner.resolution; i += lg.dvv(7))
			{
				float num2 = aoCoeff * details[num + i];
				// The scaled detail goes through one of two rational curves depending on which
				// side of lg.dvx(8) it falls, and the result is multiplied by a term linear in the
				// angle.
				if (num2 < lg.dvx(8))
				{
					num2 = lg.dvx(1) / (lg.dvx(1) - num2) * lg.dvx(127);
				}
				else
				{
					num2 = (lg.dvx(128) - lg.dvx(65) / (lg.dvx(1) + num2 * lg.dvx(11))) * lg.dvx(127);
				}
				owner.AmbientOcclusion[num + i] = lg.dvx(4) * num2 * (lg.dvx(51) + lg.dvx(50) * angleNorm[num + i]);
			}
		}
	}

	/// <summary>
	/// Row job for CalculateDiffuseSpecularLight. It writes both DiffuseLight and specularLight for
	/// each cell.
	/// </summary>
	private sealed class SpecularJob
	{
		public Lighting owner;

		public Vector3 bisectorVector;

		internal void ComputeRow(int row)
		{
			int num = row * owner.resolution;
			for (int i = lg.dvv(6); i < owner.resolution; i += lg.dvv(7))
			{
				float num2 = Vector3.Dot(owner.normals[num + i], owner.sunDirection);
				float num3 = num2;
				num3 = Math.Max(num3, lg.dvx(8));
				owner.DiffuseLight[num + i] = num3;
				// Four squarings raise the clamped half-vector cosine to the sixteenth power
				// before scaling by lg.dvx(129).
				num3 = Math.Max(Vector3.Dot(owner.normals[num + i], bisectorVector), lg.dvx(8));
				num3 *= num3;
				num3 *= num3;
				num3 *= num3;
				num3 *= num3;
				num3 *= lg.dvx(129);
				// The highlight is multiplied by the unclamped sun cosine num2, not the clamped
				// value stored in DiffuseLight.
				owner.specularLight[num + i] = num3 * num2;
			}
		}
	}

	/// <summary>
	/// Parallel job for CalculateSkyShadow: each item sweeps one direction, and ResolvePhotons
	/// divides the hit counts by the sample count.
	/// </summary>
	private sealed class SkyShadowJob
	{
		public Lighting owner;

		public Vector3[] directions;

		public Vector2[] starts;

		public float shadowPhotonMapNormCoeff;

		internal void CastShadow(int i)
		{
			owner.UpdateShadowMapLQ(directions[i], starts[i]);
			owner.progress.AddProcessed(Fixed.One);
		}

		internal void ResolvePhotons(int i)
		{
			owner.ShadowMap[i] = owner.photonMap[i] * shadowPhotonMapNormCoeff;
		}
	}

	/// <summary>
	/// Runs CastSkyShadow's expanded scan lines as separate items. Progress is reported once every
	/// resolution entries.
	/// </summary>
	private sealed class SunRayBatchJob
	{
		public List<SunRayParameters> sunRaysParameters;

		public SkyShadowJob shadowJob;

		internal void CastRay(int i)
		{
			SunRayParameters parameters = sunRaysParameters[i];
			shadowJob.owner.GenerateSkyPhoton(parameters.x, parameters.y, parameters.dx, parameters.dy, parameters.dz);
			if (i % shadowJob.owner.resolution == 0)
			{
				shadowJob.owner.progress.AddProcessed(Fixed.One);
			}
		}
	}

	private sealed partial class PenumbraJob
	{
		/// <summary>
		/// Snapshot of ShadowMap taken by CalculateShadowPenumbral before its rows run.
		/// </summary>
		public float[] ShadowMap0;

		public Lighting owner;
	}

	private sealed partial class BoxBlurJob
	{
		public float[] data;

		public float[] data1;

		public int resolution;
	}

	private sealed partial class BoxBlurXJob
	{
		public float[] data;

		public float[] data1;

		public int resolution;
	}

	private sealed partial class NormalsJob
	{
		/// <summary>
		/// Inputs and output for CalculateNormals. _normals has one entry per element of data.
		/// </summary>
		public Lighting owner;

		public float[] data;

		public Vector3 normalCoeff;

		public Vector3[] _normals;
	}

	private sealed class ScaleJob
	{
		public float[] data1;

		public int resolution;

		public float amp;

		public float[] result;

		public int vectorSize;

		/// <summary>
		/// Each load takes vectorSize floats starting at row * resolution + i, so the array needs
		/// that many elements past every start index. The other element-wise row jobs read the same
		/// way.
		/// </summary>
		internal void ScaleRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> value = new Vector<float>(data1, row * resolution + i);
				value *= amp;
				value.CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class SubtractJob
	{
		public float[] data1;

		public int resolution;

		public float[] data2;

		public float[] result;

		public int vectorSize;

		internal void SubtractRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> left = new Vector<float>(data1, row * resolution + i);
				Vector<float> right = new Vector<float>(data2, row * resolution + i);
				(left - right).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class AddJob
	{
		public float[] data1;

		public int resolution;

		public float[] data2;

		public float[] result;

		public int vectorSize;

		internal void AddRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> left = new Vector<float>(data1, row * resolution + i);
				Vector<float> right = new Vector<float>(data2, row * resolution + i);
				(left + right).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class MultiplyJob
	{
		public float[] data1;

		public int resolution;

		public float[] data2;

		public float[] result;

		public int vectorSize;

		internal void MultiplyRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> left = new Vector<float>(data1, row * resolution + i);
				Vector<float> right = new Vector<float>(data2, row * resolution + i);
				(left * right).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class MaxJob
	{
		public float[] data1;

		public int resolution;

		public float[] data2;

		public float[] result;

		public int vectorSize;

		internal void MaxRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> left = new Vector<float>(data1, row * resolution + i);
				Vector<float> right = new Vector<float>(data2, row * resolution + i);
				Vector.Max(left, right).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class MinJob
	{
		public float[] data1;

		public int resolution;

		public float[] data2;

		public float[] result;

		public int vectorSize;

		internal void MinRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> left = new Vector<float>(data1, row * resolution + i);
				Vector<float> right = new Vector<float>(data2, row * resolution + i);
				Vector.Min(left, right).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed class OneMinusJob
	{
		public float[] data1;

		public int resolution;

		public float[] result;

		public int vectorSize;

		internal void OneMinusRow(int row)
		{
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> value = new Vector<float>(data1, row * resolution + i);
				(Vector<float>.One - value).CopyTo(result, row * resolution + i);
				i += vectorSize;
			}
		}
	}

	private sealed partial class SlopeJob
	{
		public float[] data;

		public int resolution;

		public float[] slope;
	}

	/// <summary>
	/// Parallel part of findMinMax: each row keeps lane-wise maxima and minima over its vector
	/// loads in its own slot of _vectorMax and _vectorMin.
	/// </summary>
	private sealed class MinMaxJob
	{
		public float[] data;

		public int resolution;

		public int vectorSize;

		public Vector<float>[] _vectorMax;

		public Vector<float>[] _vectorMin;

		internal void FindRowMinMax(int row)
		{
			Vector<float> max = new Vector<float>(lg.dvx(24));
			Vector<float> min = new Vector<float>(lg.dvx(23));
			int i = lg.dvv(6);
			while (i < resolution)
			{
				Vector<float> value = new Vector<float>(data, row * resolution + i);
				max = Vector.Max(max, value);
				min = Vector.Min(min, value);
				i += vectorSize;
			}
			_vectorMax[row] = max;
			_vectorMin[row] = min;
		}
	}
}
