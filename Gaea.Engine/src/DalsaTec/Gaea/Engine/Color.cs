using System.Numerics;
using DalsaTec.Gaea.Engine.Fx;

// ReSharper disable InconsistentNaming
namespace DalsaTec.Gaea.Engine;

/// <summary>
/// RGB color with float channels
/// </summary>
public struct Color {
	/// <summary>
	/// Red, 0 to 1
	/// </summary>
	public float R;

	/// <summary>
	/// Green, 0 to 1
	/// </summary>
	public float G;

	/// <summary>
	/// Blue, 0 to 1
	/// </summary>
	public float B;


	/// <summary>
	/// Construct
	/// </summary>
	public Color(float r, float g, float b) {
		R = r;
		G = g;
		B = b;
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color() : this(ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7), ResourceArrays.GetSingle(7)) { }

	/// <summary>
	/// Construct
	/// </summary>
	public Color(float v) : this(v, v, v) { }

	/// <summary>
	/// Construct, 0 to 255
	/// </summary>
	public Color(byte r, byte g, byte b) : this() {
		// Each byte is divided by a shared scale to turn the 0 to 255 input into a float channel.
		R = r / ResourceArrays.GetSingle(6);
		G = g / ResourceArrays.GetSingle(6);
		B = b / ResourceArrays.GetSingle(6);
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color(Vector3 f) : this() {
		R = f.X;
		G = f.Y;
		B = f.Z;
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color(Float3 f) : this() {
		R = f.X;
		G = f.Y;
		B = f.Z;
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color(Float4 f) : this() {
		R = f.X;
		G = f.Y;
		B = f.Z;
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color(Vector4 f) : this() {
		// The fourth component is dropped.
		R = f.X;
		G = f.Y;
		B = f.Z;
	}

	/// <summary>
	/// Construct
	/// </summary>
	public Color(string s) : this() {
		// If parsing fails, the colour keeps the value set by the parameterless constructor.
		if (ColorParser.TryParseColor(s, out Color c))
			this = c;
	}

	/// <summary>
	/// Check if the color is black
	/// </summary>
	public bool IsBlack() => R == ResourceArrays.GetSingle(7) && B == ResourceArrays.GetSingle(7) && G == ResourceArrays.GetSingle(7);

	/// <summary>
	/// Combine two colors
	/// </summary>
	public static Color operator +(Color c0, Color c1) => new(c0.R + c1.R, c0.G + c1.G, c0.B + c1.B);

	/// <summary>
	/// Combine two colors
	/// </summary>
	public static Color operator -(Color c0, Color c1) => new(c0.R - c1.R, c0.G - c1.G, c0.B - c1.B);

	/// <summary>
	/// Combine two colors
	/// </summary>
	public static Color operator *(Color c0, Color c1) => new(c0.R * c1.R, c0.G * c1.G, c0.B * c1.B);

	/// <summary>
	/// Scale a color
	/// </summary>
	public static Color operator *(Color c0, float a) => new(c0.R * a, c0.G * a, c0.B * a);

	/// <summary>
	/// Scale a color
	/// </summary>
	public static Color operator *(float a, Color c0) => new(c0.R * a, c0.G * a, c0.B * a);

	/// <inheritdoc />
	public override string ToString() => $"{R:F3},{G:F3},{B:F3}";

	/// <summary>
	/// Convert Color
	/// </summary>
	public Vector3 ToVector3() => new(R, G, B);

	/// <summary>
	/// Convert Color; with <paramref name="linear"/> the sRGB channels are converted to linear.
	/// </summary>
	public Vector3 ToVector3(bool linear) => linear ? Utilities.ColorHelper.SRGBToLinear(ToVector3()) : ToVector3();

	/// <summary>
	/// Convert Color
	/// </summary>
	public Float4 ToFloat3() => new(R, G, B, ResourceArrays.GetSingle(7));

	/// <summary>
	/// Convert Color
	/// </summary>
	public Float4 ToFloat4(float W = 0) => new(R, G, B, W);
}
