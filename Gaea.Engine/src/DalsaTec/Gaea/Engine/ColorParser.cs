/*
 * Turns color text into a Color by trying four parsers in a fixed order: hex digits, a functional
 * form such as rgb(...), hsl(...) or hsv(...), a bare list of components, and finally a
 * System.Drawing known color name. The first parser that succeeds wins. Each parser writes red,
 * green, blue and alpha as floats in 0..1, after first resetting them to opaque black. Shared
 * helpers decide, per component, whether a bare number is a 0..1 fraction, a 0..255 byte or a
 * 0..100 percent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalsaTec.Gaea.Engine;

internal static partial class ColorParser
{
	internal static bool TryParseColor(string value, out Color color)
	{
		// On any failure the caller gets the default color together with false.
		color = default(Color);
		if (string.IsNullOrWhiteSpace(value))
		{
			return false;
		}
		string text = value.Trim();
		if (TryParseComponents(text, out var r, out var g, out var b, out var a))
		{
			// Only red, green and blue reach the Color, so any alpha a parser reads is dropped.
			color = new Color(r, g, b);
			return true;
		}
		// The order decides ambiguous input: "123" is taken as three-digit hex rather than a list,
		// and "0.5" fails hex because of the dot, then reaches list form.
		if (TryParseFunctional(text, out r, out g, out b, out a))
		{
			color = new Color(r, g, b);
			return true;
		}
		if (TryParseListForm(text, out r, out g, out b, out a))
		{
			color = new Color(r, g, b);
			return true;
		}
		if (TryParseKnownColor(text, out r, out g, out b, out a))
		{
			color = new Color(r, g, b);
			return true;
		}
		return false;
	}

	internal static bool TryParseComponents(string hex, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		string text = hex.Trim();
		// A "#" or "0x" prefix is stripped; without a prefix the whole text must already be hex
		// digits.
		if (text.StartsWith('#'))
		{
			text = text.Substring(1);
		}
		else if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
		{
			text = text.Substring(2);
		}
		else if (!IsHexString(text))
		{
			return false;
		}
		// This re-check rejects a bare prefix such as "#" and non-hex text after a prefix.
		if (!IsHexString(text))
		{
			return false;
		}
		switch (text.Length)
		{
		// A single digit is doubled into a gray byte, e.g. "a" gives 10*17=170, which is 170/255 ≈
		// 0.667 for every channel.
		case 1:
		{
			int num2 = HexDigitValue(text[0]) * 17;
			r = (g = (b = (float)num2 / 255f));
			return true;
		}
		case 2:
		{
			// Two digits form one gray byte, e.g. "80" gives 128/255 ≈ 0.502.
			int num = Convert.ToInt32(text, 16);
			r = (g = (b = (float)num / 255f));
			return true;
		}
		case 3:
			// Short forms divide each digit by 15, e.g. "f80" gives r=1, g=8/15≈0.533, b=0.
			r = (float)HexDigitValue(text[0]) / 15f;
			g = (float)HexDigitValue(text[1]) / 15f;
			b = (float)HexDigitValue(text[2]) / 15f;
			return true;
		case 4:
			r = (float)HexDigitValue(text[0]) / 15f;
			g = (float)HexDigitValue(text[1]) / 15f;
			b = (float)HexDigitValue(text[2]) / 15f;
			a = (float)HexDigitValue(text[3]) / 15f;
			return true;
		case 6:
			r = (float)Convert.ToInt32(text.Substring(0, 2), 16) / 255f;
			g = (float)Convert.ToInt32(text.Substring(2, 2), 16) / 255f;
			b = (float)Convert.ToInt32(text.Substring(4, 2), 16) / 255f;
			return true;
		case 8:
			r = (float)Convert.ToInt32(text.Substring(0, 2), 16) / 255f;
			g = (float)Convert.ToInt32(text.Substring(2, 2), 16) / 255f;
			b = (float)Convert.ToInt32(text.Substring(4, 2), 16) / 255f;
			a = (float)Convert.ToInt32(text.Substring(6, 2), 16) / 255f;
			return true;
		// Lengths 5 and 7, and anything above 8, are rejected.
		default:
			return false;
		}
	}

	internal static bool TryParseFunctional(string value, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		// The name and the text up to the closing parenthesis must span the whole trimmed string.
		Match match = Regex.Match(value, "^(rgba?|hsla?|hsva?|hwba?|cmyk?|hex)\\s*\\(\\s*([^)]+)\\s*\\)$", RegexOptions.IgnoreCase);
		if (!match.Success)
		{
			return false;
		}
		string text = match.Groups[1].Value.ToLowerInvariant();
		string[] parts = SplitComponents(match.Groups[2].Value);
		// The "a" variants share one parser, so alpha stays optional either way.
		switch (text)
		{
		case "rgb":
		case "rgba":
			return TryParseComponentArray(parts, out r, out g, out b, out a);
		case "hsl":
		case "hsla":
			return TryParseHslArray(parts, out r, out g, out b, out a);
		case "hsv":
		case "hsva":
			return TryParseHsvArray(parts, out r, out g, out b, out a);
		default:
			return false;
		}
	}

	internal static bool TryParseListForm(string value, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		string[] parts = SplitComponents(value);
		if (parts.Length == 1)
		{
			// A single value is a gray level read as a byte unless it ends in '%': "128" gives
			// ≈0.502, "50%" gives 0.5.
			if (!TryParseAlphaValue(parts[0], useAsPercent: false, out var component))
			{
				return false;
			}
			r = (g = (b = component));
			return true;
		}
		if (parts.Length != 3 && parts.Length != 4)
		{
			return false;
		}
		return TryParseComponentArray(parts, out r, out g, out b, out a);
	}

	internal static bool TryParseComponentArray(string[] parts, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		if (parts.Length != 3 && parts.Length != 4)
		{
			return false;
		}
		// The scale for the first three parts is chosen jointly: if every non-percent value lies
		// in 0..1, all are fractions, otherwise all are bytes. "1, 0.5, 0" gives (1, 0.5, 0), but
		// "255, 0.5, 0" gives (1, ≈0.002, 0).
		bool flag = AllInRange(parts.Take(3));
		if (!TryParseAlphaValue(parts[0], flag, out r) || !TryParseAlphaValue(parts[1], flag, out g) || !TryParseAlphaValue(parts[2], flag, out b))
		{
			return false;
		}
		// Alpha is scaled on its own by TryParseChannel, not by the shared flag.
		if (parts.Length == 4 && !TryParseChannel(parts[3], out a))
		{
			return false;
		}
		return true;
	}

	internal static bool TryParseHslArray(string[] parts, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		if (parts.Length != 3 && parts.Length != 4)
		{
			return false;
		}
		// Hue is an angle, while saturation and lightness (or value) are percent channels.
		if (!TryParseAngle(parts[0], out var h) || !TryParsePercentChannel(parts[1], out var sChunk) || !TryParsePercentChannel(parts[2], out var vChunk))
		{
			return false;
		}
		if (parts.Length == 4 && !TryParseChannel(parts[3], out a))
		{
			return false;
		}
		(r, g, b) = HslToRgb(h, sChunk, vChunk);
		return true;
	}

	internal static bool TryParseHsvArray(string[] parts, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		if (parts.Length != 3 && parts.Length != 4)
		{
			return false;
		}
		if (!TryParseAngle(parts[0], out var h) || !TryParsePercentChannel(parts[1], out var sChunk) || !TryParsePercentChannel(parts[2], out var vChunk))
		{
			return false;
		}
		if (parts.Length == 4 && !TryParseChannel(parts[3], out a))
		{
			return false;
		}
		(r, g, b) = HsvToRgb(h, sChunk, vChunk);
		return true;
	}

	internal static bool TryParseKnownColor(string value, out float r, out float g, out float b, out float a)
	{
		r = (g = (b = 0f));
		a = 1f;
		if (string.IsNullOrWhiteSpace(value) || !Enum.TryParse<KnownColor>(value.Trim(), ignoreCase: true, out var result))
		{
			return false;
		}
		System.Drawing.Color color = System.Drawing.Color.FromKnownColor(result);
		// System colors are rejected, so only the fixed named colors are accepted.
		if (!color.IsKnownColor || color.IsSystemColor)
		{
			return false;
		}
		r = (float)color.R / 255f;
		g = (float)color.G / 255f;
		b = (float)color.B / 255f;
		a = (float)color.A / 255f;
		return true;
	}

	internal static bool AllInRange(IEnumerable<string> parts)
	{
		foreach (string item in parts)
		{
			string text = item.Trim();
			// Percent entries are skipped and do not affect the choice of scale; an unparsable
			// entry forces byte scale, and its own parse later fails.
			if (text.EndsWith('%'))
			{
				continue;
			}
			if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
			{
				return false;
			}
			if (result < 0f || result > 1f)
			{
				return false;
			}
		}
		return true;
	}

	internal static bool TryParseAlphaValue(string chunk, bool useAsPercent, out float component)
	{
		component = 0f;
		string text = chunk.Trim();
		if (text.EndsWith('%'))
		{
			// A percent always divides by 100 and clamps, whatever useAsPercent says.
			if (!TryParseNumber(text.Substring(0, text.Length - 1), out var result))
			{
				return false;
			}
			component = Math.Clamp(result / 100f, 0f, 1f);
			return true;
		}
		if (!TryParseNumber(text, out var result2))
		{
			return false;
		}
		// Out-of-range values clamp, e.g. "300" in byte scale gives 1.
		component = (useAsPercent ? Math.Clamp(result2, 0f, 1f) : Math.Clamp(result2 / 255f, 0f, 1f));
		return true;
	}

	internal static bool TryParseChannel(string chunk, out float component)
	{
		string text = chunk.Trim();
		if (text.EndsWith('%'))
		{
			if (!TryParseNumber(text.Substring(0, text.Length - 1), out var result))
			{
				component = 1f;
				return false;
			}
			component = Math.Clamp(result / 100f, 0f, 1f);
			return true;
		}
		if (!TryParseNumber(text, out var result2))
		{
			component = 1f;
			return false;
		}
		// The scale is decided for this value alone: values up to 1 are fractions, larger ones are
		// bytes, so "1" is fully opaque while "2" is 2/255.
		component = ((result2 <= 1f) ? Math.Clamp(result2, 0f, 1f) : Math.Clamp(result2 / 255f, 0f, 1f));
		return true;
	}

	internal static bool TryParsePercentChannel(string chunk, out float component)
	{
		string text = chunk.Trim();
		if (text.EndsWith('%'))
		{
			if (!TryParseNumber(text.Substring(0, text.Length - 1), out var result))
			{
				component = 0f;
				return false;
			}
			component = Math.Clamp(result / 100f, 0f, 1f);
			return true;
		}
		if (!TryParseNumber(text, out var result2))
		{
			component = 0f;
			return false;
		}
		// Values up to 1 are fractions and larger ones are percents, so "50" gives 0.5 but "1"
		// gives 1, not 0.01.
		component = ((result2 <= 1f) ? Math.Clamp(result2, 0f, 1f) : Math.Clamp(result2 / 100f, 0f, 1f));
		return true;
	}

	internal static bool TryParseAngle(string chunk, out float component)
	{
		string text = chunk.Trim().ToLowerInvariant();
		float num = 1f;
		// A value with no suffix is taken as degrees; "0.5turn" gives 180, and "rad" multiplies by
		// 180/π.
		if (text.EndsWith("deg"))
		{
			text = text.Substring(0, text.Length - 3);
		}
		else if (text.EndsWith("turn"))
		{
			text = text.Substring(0, text.Length - 4);
			num = 360f;
		}
		else if (text.EndsWith("rad"))
		{
			text = text.Substring(0, text.Length - 3);
			num = 57.29578f;
		}
		if (!TryParseNumber(text, out var result))
		{
			component = 0f;
			return false;
		}
		// C# remainder keeps the sign, so 360 is added before the second remainder: -90 gives 270,
		// and 720 gives 0.
		component = (result * num % 360f + 360f) % 360f;
		return true;
	}

	internal static (float r, float g, float b) HslToRgb(float h, float s, float l)
	{
		// This is the chroma; the sector h/60 picks which channel is largest and which is second
		// (num3).
		float num = (1f - MathF.Abs(2f * l - 1f)) * s;
		float num2 = h / 60f;
		float num3 = num * (1f - MathF.Abs(num2 % 2f - 1f));
		// A hue at or beyond 360 matches no sector and falls back to (0,0,0).
		var (num4, num5, num6) = ((!(num2 < 1f)) ? ((!(num2 < 2f)) ? ((!(num2 < 3f)) ? ((!(num2 < 4f)) ? ((!(num2 < 5f)) ? ((!(num2 < 6f)) ? (0f, 0f, 0f) : (num, 0f, num3)) : (num3, 0f, num)) : (0f, num3, num)) : (0f, num, num3)) : (num3, num, 0f)) : (num, num3, 0f));
		// Adding this offset restores the lightness. For example, hsl(120,100%,50%) gives C=1,
		// sector 2, X=0, offset 0, which is pure green.
		float num7 = l - num / 2f;
		return (r: num4 + num7, g: num5 + num7, b: num6 + num7);
	}

	internal static (float r, float g, float b) HsvToRgb(float h, float s, float v)
	{
		float num = v * s;
		float num2 = h / 60f;
		float num3 = num * (1f - MathF.Abs(num2 % 2f - 1f));
		var (num4, num5, num6) = ((!(num2 < 1f)) ? ((!(num2 < 2f)) ? ((!(num2 < 3f)) ? ((!(num2 < 4f)) ? ((!(num2 < 5f)) ? ((!(num2 < 6f)) ? (0f, 0f, 0f) : (num, 0f, num3)) : (num3, 0f, num)) : (0f, num3, num)) : (0f, num, num3)) : (num3, num, 0f)) : (num, num3, 0f));
		// The offset is v minus chroma. For example, hsv(0,0,0.5) gives C=0 and offset 0.5, which
		// is mid gray.
		float num7 = v - num;
		return (r: num4 + num7, g: num5 + num7, b: num6 + num7);
	}

	internal static bool TryParseNumber(string value, out float component)
	{
		return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out component);
	}

	internal static bool IsHexString(string source)
	{
		// Empty text is not hex, so a bare prefix fails.
		if (source.Length > 0)
		{
			return source.All<char>(Uri.IsHexDigit);
		}
		return false;
	}

	internal static int HexDigitValue(char character)
	{
		if (character >= '0' && character <= '9')
		{
			// Subtracting the character code of '0', 'A' or 'a' yields the digit value.
			return character - 48;
		}
		if (character >= 'A' && character <= 'F')
		{
			return character - 65 + 10;
		}
		if (character >= 'a' && character <= 'f')
		{
			return character - 97 + 10;
		}
		// Callers in this class reach this only after IsHexString has passed.
		throw new FormatException($"'{character}' is not a valid hexadecimal character");
	}
}
