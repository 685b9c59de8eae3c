/*
 * Converts user-typed color text into red, green and blue values between zero and one.
 * TryParseColor tries four readers in a fixed order: plain numbers, function forms, hex digits,
 * then color names. The first reader that succeeds supplies the result. Every numeric reader ends
 * in TryParseFloat, which decides whether a number is already a fraction, a percentage or a 0–255
 * byte value.
 */
using System.Drawing;
using System.Globalization;

internal static class ColorParser
{
	/// <summary>
	/// SplitComponents splits on these characters, so commas and any whitespace can separate
	/// components interchangeably.
	/// </summary>
	private static readonly char[] NumericSeparators = [',', ' ', '\t', '\r', '\n'];

	internal static bool TryParseColor(string? text, out DalsaTec.Gaea.Engine.Color color)
	{
		color = default;
		if (string.IsNullOrWhiteSpace(text))
			return false;

		string trimmed = text.Trim();
		// Numbers are tried before hex, so "123" becomes a gray of 123/255 and is never read as
		// hex. "FFF" fails as a number and as a function, and then reads as hex white.
		if (!TryParseComponents(trimmed, out float r, out float g, out float b, out float a) &&
			!TryParseFunctionColor(trimmed, out r, out g, out b, out a) &&
			!TryParseHexColor(trimmed, out r, out g, out b, out a) &&
			!TryParseNamedColor(trimmed, out r, out g, out b, out a))
			return false;

		color = new DalsaTec.Gaea.Engine.Color(r, g, b);
		return true;
	}

	internal static bool TryParseComponents(string text, out float r, out float g, out float b, out float a)
	{
		r = g = b = 0f;
		a = 1f;

		var parts = SplitComponents(text);
		// A lone number is a gray level: "0.5" gives r = g = b = 0.5.
		if (parts.Length == 1 && TryParseScalar(parts[0], out float luminance))
		{
			r = g = b = luminance;
			return true;
		}

		return TryParseComponentArray(parts, out r, out g, out b, out a);
	}

	internal static bool TryParseComponentArray(string[] parts, out float r, out float g, out float b, out float a)
	{
		r = g = b = 0f;
		a = 1f;

		// Only three or four components are accepted, and the optional fourth goes into a.
		if (parts.Length is < 3 or > 4)
			return false;

		if (!TryParseScalar(parts[0], out r) ||
			!TryParseScalar(parts[1], out g) ||
			!TryParseScalar(parts[2], out b))
			return false;

		// TryParseAngle reads the fourth component on the same scale as the first three.
		return parts.Length == 3 || TryParseAngle(parts[3], out a);
	}

	internal static bool TryParseFunctionColor(string text, out float r, out float g, out float b, out float a)
	{
		r = g = b = 0f;
		a = 1f;

		ReadOnlySpan<char> trimmed = text.Trim();
		int parenIndex = trimmed.IndexOf('(');
		// There must be at least one character before '(' to act as the function name.
		if (parenIndex <= 0 || !trimmed.EndsWith(StringTable.Lookup(21215).AsSpan()))
			return false;

		string prefix = trimmed[..parenIndex].Trim().ToString().ToLowerInvariant();
		// The arguments are the text between the first '(' and the final character.
		var args = SplitComponents(trimmed[(parenIndex + 1)..^1].ToString());
		// These four prefixes demand exactly four arguments; the others take three or four.
		bool hasAlpha = prefix == StringTable.Lookup(21013) ||
			prefix == StringTable.Lookup(21796) ||
			prefix == StringTable.Lookup(21843) ||
			prefix == StringTable.Lookup(22567);
		if (args.Length is < 3 or > 4)
			return false;
		if (hasAlpha && args.Length != 4)
			return false;

		if (prefix == StringTable.Lookup(22653) || prefix == StringTable.Lookup(21013))
			return TryParseComponentArray(args, out r, out g, out b, out a);
		if (prefix == StringTable.Lookup(22644) || prefix == StringTable.Lookup(22632) ||
			prefix == StringTable.Lookup(21843) || prefix == StringTable.Lookup(21796))
			return TryParseHslArray(args, out r, out g, out b, out a);
		if (prefix == StringTable.Lookup(22929) || prefix == StringTable.Lookup(22567))
			return TryParseHwbArray(args, out r, out g, out b, out a);

		return false;
	}

	internal static bool TryParseHslArray(string[] args, out float r, out float g, out float b, out float a)
	{
		return TryParseHsl(args, useHsl: true, out r, out g, out b, out a);
	}

	internal static bool TryParseHwbArray(string[] args, out float r, out float g, out float b, out float a)
	{
		return TryParseHsl(args, useHsl: false, out r, out g, out b, out a);
	}

	/// <summary>
	/// useHsl picks HslToRgb when true and HwbToRgb otherwise. The hue is in degrees; the other two
	/// arguments are percentages scaled to 0–1.
	/// </summary>
	private static bool TryParseHsl(string[] args, bool useHsl, out float r, out float g, out float b, out float a)
	{
		r = g = b = 0f;
		a = 1f;

		if (args.Length is < 3 or > 4)
			return false;

		if (!TryParseHue(args[0], out float hue) ||
			!TryParsePercentage(args[1], out float saturation) ||
			!TryParsePercentage(args[2], out float lightness) ||
			args.Length == 4 && !TryParseAngle(args[3], out a))
			return false;

		(r, g, b) = useHsl
			? HslToRgb(hue, saturation, lightness)
			: HwbToRgb(hue, saturation, lightness);
		return true;
	}

	internal static bool TryParseHexColor(string text, out float r, out float g, out float b, out float a)
	{
		ReadOnlySpan<char> value = text.AsSpan().Trim();
		r = g = b = 0f;
		a = 1f;

		// A one-character prefix is dropped, or else a two-character prefix matched without regard
		// to case.
		if (value.StartsWith(StringTable.Lookup(23523).AsSpan()))
			value = value[1..];
		else if (value.StartsWith(StringTable.Lookup(23322).AsSpan(), StringComparison.OrdinalIgnoreCase))
			value = value[2..];

		switch (value.Length)
		{
			// Digit counts 1 and 2 give a gray, 3 and 6 give RGB, and 4 and 8 give RGBA. Eight hex
			// digits still fit in a uint.
			case 1 or 2 or 3 or 4 or 6 or 8:
				break;
			default:
				return false;
		}

		if (!uint.TryParse(
			value,
			NumberStyles.HexNumber,
			CultureInfo.InvariantCulture,
			out uint packed))
			return false;

		switch (value.Length)
		{
			case 1:
				r = g = b = packed / 15f;
				break;
			case 2:
				r = g = b = packed / 255f;
				break;
			case 3:
				r = ((packed >> 8) & 0xF) / 15f;
				g = ((packed >> 4) & 0xF) / 15f;
				b = ((packed >> 0) & 0xF) / 15f;
				break;
			case 4:
				r = ((packed >> 12) & 0xF) / 15f;
				g = ((packed >> 8) & 0xF) / 15f;
				b = ((packed >> 4) & 0xF) / 15f;
				a = ((packed >> 0) & 0xF) / 15f;
				break;
			case 6:
				// For example, "FF8000" gives r = 1, g = 128/255 ≈ 0.502 and b = 0.
				r = ((packed >> 16) & 0xFF) / 255f;
				g = ((packed >> 8) & 0xFF) / 255f;
				b = ((packed >> 0) & 0xFF) / 255f;
				break;
			case 8:
				r = ((packed >> 24) & 0xFF) / 255f;
				g = ((packed >> 16) & 0xFF) / 255f;
				b = ((packed >> 8) & 0xFF) / 255f;
				a = ((packed >> 0) & 0xFF) / 255f;
				break;
		}

		return true;
	}

	internal static bool TryParseNamedColor(string text, out float r, out float g, out float b, out float a)
	{
		r = g = b = 0f;
		a = 1f;
		ReadOnlySpan<char> value = text.AsSpan().Trim();
		// Requiring a leading letter keeps numeric text from reaching Enum.TryParse, which would
		// otherwise accept it as an enum value.
		if (value.IsEmpty || !char.IsLetter(value[0]) || value.Contains((char)NumericConstants.gnd(143)))
			return false;

		// Enum.IsDefined rejects any parsed value that has no single named member.
		if (!Enum.TryParse(value, ignoreCase: true, out KnownColor knownColor) ||
			!Enum.IsDefined(knownColor))
			return false;

		var color = Color.FromKnownColor(knownColor);
		// System colors are refused, so only fixed named colors pass.
		if (!color.IsKnownColor || color.IsSystemColor)
			return false;

		r = color.R / 255f;
		g = color.G / 255f;
		b = color.B / 255f;
		a = color.A / 255f;
		return true;
	}

	internal static string[] SplitComponents(string text)
	{
		// Empty pieces are dropped, so "1, 2,,3" yields three parts.
		return text.Split(NumericSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
	}

	internal static bool TryParseScalar(string text, out float value)
	{
		return TryParseFloat(text.AsSpan(), 255f, out value);
	}

	internal static bool TryParseScalarFlagged(string text, bool clamp, out float value)
	{
		return TryParseScalar(text, out value);
	}

	internal static bool TryParseAngle(string text, out float value)
	{
		return TryParseFloat(text.AsSpan(), 255f, out value);
	}

	/// <summary>
	/// A bare 50 or "50%" gives 0.5, while 0.5 stays 0.5 because values from 0 to 1 pass through
	/// unchanged.
	/// </summary>
	internal static bool TryParsePercentage(string text, out float value)
	{
		return TryParseFloat(text.AsSpan(), 100f, out value);
	}

	private static bool TryParseFloat(ReadOnlySpan<char> text, float percentDivisor, out float value)
	{
		value = 0f;
		text = text.Trim();
		if (text.IsEmpty)
			return false;

		bool isPercent = text.EndsWith(StringTable.Lookup(23975).AsSpan());
		if (isPercent)
			text = text[..^1].Trim();

		if (!TryParseFloat(text, out float parsed))
			return false;

		// Worked cases: "128" is over 1 and has no '.' or exponent, so it is divided by 255 to
		// give ≈0.502. "1" counts as a fraction and gives 1, not 1/255. "2.5" has a '.', so the
		// divisor is 1 and it clamps to 1. "50%" always divides by 100. Negative values clamp to
		// 0.
		bool whole = parsed is >= 0f and <= 1f;
		bool ranged = text.IndexOfAny('.', 'e', 'E') >= 0;
		float divisor = isPercent ? 100f : whole ? 1f : ranged ? 1f : percentDivisor;
		value = Math.Clamp(parsed / divisor, 0f, 1f);
		return true;
	}

	internal static bool TryParseHue(string text, out float value)
	{
		value = 0f;
		ReadOnlySpan<char> span = text.AsSpan().Trim();
		double multiplier = 1d;
		// The suffix tests are ordered. The three- and one-character suffixes keep degrees, the
		// four-character one scales by 360 (0.25 becomes 90), and the other three-character one
		// converts radians to degrees.
		if (span.EndsWith(StringTable.Lookup(24040).AsSpan(), StringComparison.OrdinalIgnoreCase))
		{
			span = span[..^3];
		}
		else if (span.EndsWith(StringTable.Lookup(24044).AsSpan(), StringComparison.OrdinalIgnoreCase))
		{
			span = span[..^4];
			multiplier = 360d;
		}
		else if (span.EndsWith(StringTable.Lookup(24033).AsSpan(), StringComparison.OrdinalIgnoreCase))
		{
			span = span[..^3];
			multiplier = 180d / Math.PI;
		}
		else if (span.EndsWith(StringTable.Lookup(24037).AsSpan()))
		{
			span = span[..^1];
		}

		if (!TryParseFloat(span.Trim(), out float parsed))
			return false;

		double normalized = parsed * multiplier;
		// The double modulo wraps negative hues: -30 becomes 330, and 720 becomes 0.
		value = (float)((normalized % 360d + 360d) % 360d);
		return true;
	}

	internal static bool TryParseFloat(ReadOnlySpan<char> text, out float value)
	{
		if (!float.TryParse(
			text,
			NumberStyles.Float | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
			CultureInfo.InvariantCulture,
			out value))
			return false;

		// Overflowing input parses to infinity in .NET and is rejected here, as are NaN and
		// infinity literals.
		return float.IsFinite(value);
	}

	internal static (float R, float G, float B) HwbToRgb(float hue, float saturation, float value)
	{
		// For example, value 1 and saturation 1 give chroma 1 and match 0, a fully saturated hue.
		float chroma = value * saturation;
		return HueChromaMatchToRgb(hue, chroma, value - chroma);
	}

	internal static (float R, float G, float B) HslToRgb(float hue, float saturation, float lightness)
	{
		// Chroma peaks at lightness 0.5: with saturation 1 it is 1, and match becomes 0.
		float chroma = (1 - MathF.Abs(2 * lightness - 1)) * saturation;
		return HueChromaMatchToRgb(hue, chroma, lightness - chroma / 2);
	}

	private static (float R, float G, float B) HueChromaMatchToRgb(float hue, float chroma, float match)
	{
		hue = ((hue % 360f) + 360f) % 360f;

		// Each 60-degree sector is a sextant of the hue wheel. At hue 120 the sector is 2,
		// secondary is chroma·(1−|0−1|) = 0, and the result is (0, chroma, 0).
		float sector = hue / 60f;
		float secondary = chroma * (1 - MathF.Abs(sector % 2 - 1));
		(float r, float g, float b) = sector switch
		{
			< 1f => (chroma, secondary, 0f),
			< 2f => (secondary, chroma, 0f),
			< 3f => (0f, chroma, secondary),
			< 4f => (0f, secondary, chroma),
			< 5f => (secondary, 0f, chroma),
			_ => (chroma, 0f, secondary),
		};

		// Adding match lifts every channel equally, and clamping absorbs float drift beyond 0–1.
		return (Math.Clamp(r + match, 0f, 1f), Math.Clamp(g + match, 0f, 1f), Math.Clamp(b + match, 0f, 1f));
	}
}
