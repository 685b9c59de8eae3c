/*
 * Converts between WPF colours, held in linear scRGB, and the numbers the picker shows. Rgb and
 * FromRgb move between linear and gamma-encoded 0–1 channels. Values builds one format's
 * components from a colour, and FromValues turns edited components back into a colour. Hex, Number
 * and Format produce the text shown.
 */
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls.ExpandedPicker
{
	/// <summary>
	/// Color format conversion helpers for the expanded color picker.
	/// Uses sRGB transfer functions and open-ended 0-100 LAB.
	/// Values are clamped to 0-1 to prevent manufacturing imaginary colors.
	/// </summary>
	public static class ColorFormats
	{
		/// <summary>
		/// Every channel entering or leaving the sRGB conversions passes through this clamp.
		/// </summary>
		private static double Clamp(double x) => Math.Clamp(x, 0.0, 1.0);
		private static double Linear(double x) => x <= 0.04045 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
		/// <summary>
		/// The output is clamped, so scRGB channels above 1 or below 0 still map to 0–1.
		/// </summary>
		private static double Gamma(double x) => Clamp(x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055);

		/// <summary>Gets gamma-encoded sRGB values (0-1) from a scRGB color.</summary>
		public static (double r, double g, double b) Rgb(Color c) => (Gamma(c.ScR), Gamma(c.ScG), Gamma(c.ScB));
		
		/// <summary>Gets a scRGB color from gamma-encoded sRGB values in the 0-1 range.</summary>
		public static Color FromRgb(double r, double g, double b, double a = 1.0) => Color.FromScRgb((float)Clamp(a), (float)Linear(Clamp(r)), (float)Linear(Clamp(g)), (float)Linear(Clamp(b)));

		/// <summary>Gets the component labels for a color format.</summary>
		public static string[] Labels(ColorFormat f) => f switch
		{
			ColorFormat.HEX => ["HEX"],
			ColorFormat.LAB => ["L*", "a*", "b*"],
			ColorFormat.HSL => ["H", "S", "L"],
			ColorFormat.HSV => ["H", "S", "V"],
			_ => ["R", "G", "B"]
		};

		/// <summary>Gets the numeric input range for one component in a color format.</summary>
		public static (double minimum, double maximum) Range(ColorFormat f, int i) => f switch
		{
			ColorFormat.RGB8 => (0, 255),
			ColorFormat.RGBFloat => (0, 1),
			ColorFormat.LAB => i == 0 ? (0, 100) : (-128, 127),
			_ => i == 0 ? (0, 360) : (0, 100)
		};

		/// <summary>Gets component values for display in a selected color format.</summary>
		public static double[] Values(Color c, ColorFormat f)
		{
			// This is the LAB f function: a cube root above the threshold and a linear segment
			// below it.
			static double F(double t) => t > 216.0 / 24389.0 ? Math.Cbrt(t) : (903.2962962962963 * t + 16.0) / 116.0;
			// Hue, saturation and lightness are computed from the gamma-encoded channels, not the
			// linear ones.
			var (r, g, b) = Rgb(c);
			double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
			double light = (max + min) / 2.0;
			// The hue sector depends on which channel is largest. Example: r=1, g=0.5, b=0 gives
			// max=1, delta=1 and h=30.
			double h = delta == 0 ? 0 : 60 * (max == r ? ((g - b) / delta) : max == g ? 2 + (b - r) / delta : 4 + (r - g) / delta);
			// This happens only when red is largest and blue exceeds green. Example: r=1, g=0,
			// b=0.5 gives -30, which becomes 330.
			if (h < 0) h += 360;
			if (f == ColorFormat.LAB)
			{
				// LAB starts from the raw linear channels, which are not clamped.
				r = c.ScR; g = c.ScG; b = c.ScB;
				// X and Z are divided by reference values and Y is not. A linear white of (1, 1,
				// 1) therefore gives L* close to 100 and a*, b* close to 0.
				double x = F((0.4124564 * r + 0.3575761 * g + 0.1804375 * b) / 0.95047), y = F(0.2126729 * r + 0.7151522 * g + 0.0721750 * b), z = F((0.0193339 * r + 0.1191920 * g + 0.9503041 * b) / 1.08883);
				return [116 * y - 16, 500 * (x - y), 200 * (y - z)];
			}
			// RGB8 reads the colour's byte channels, and the default branch returns gamma 0–1
			// channels. Example: (1, 0.5, 0) gives HSV [30, 100, 100] and HSL [30, 100, 50].
			return f switch
			{
				ColorFormat.RGB8 => [c.R, c.G, c.B],
				ColorFormat.HSV => [h, max == 0 ? 0 : 100 * delta / max, 100 * max],
				ColorFormat.HSL => [h, delta == 0 ? 0 : 100 * delta / (1 - Math.Abs(2 * light - 1)), 100 * light],
				_ => [r, g, b]
			};
		}

		/// <summary>Gets an ARGB color from display values in a selected color format.</summary>
		public static Color FromValues(ColorFormat f, double[] x, float a)
		{
			static double I(double t) => t > 6.0 / 29.0 ? t * t * t : (116.0 * t - 16.0) * 27.0 / 24389.0;
			if (f == ColorFormat.LAB)
			{
				// L* fixes fy, and a* and b* shift it to give fx and fz before they are scaled
				// back.
				double fy = (x[0] + 16) / 116, fx = fy + x[1] / 500, fz = fy - x[2] / 200;
				fx = 0.95047 * I(fx); fy = I(fy); fz = 1.08883 * I(fz);
				// Each linear channel is clamped on its own, so LAB values outside the gamut clip
				// per channel.
				return Color.FromScRgb(a, (float)Clamp(3.2404542 * fx - 1.5371385 * fy - 0.4985314 * fz), (float)Clamp(-0.969266 * fx + 1.8760108 * fy + 0.041556 * fz), (float)Clamp(0.0556434 * fx - 0.2040259 * fy + 1.0572252 * fz));
			}
			if (f is ColorFormat.HSV or ColorFormat.HSL)
			{
				// Hue is scaled to 0–1 without clamping or wrapping, while the other two
				// components are clamped.
				double h = x[0] / 360, s = Clamp(x[1] / 100), v = Clamp(x[2] / 100);
				// Converts HSL to HSV. Example: l=0.5, s=1 gives v=1 and s=1.
				if (f == ColorFormat.HSL) { double l = v; v = l + s * Math.Min(l, 1 - l); s = v == 0 ? 0 : 2 * (1 - l / v); }
				Color c = PickerSurface.Hsv(h, s, v);
				// The requested alpha replaces whatever alpha the returned colour carried.
				c.ScA = a;
				return c;
			}
			// RGB8 values are scaled down from 0–255. Every other format here, HEX included, is
			// read as 0–1 before FromRgb clamps and linearises it.
			double n = f == ColorFormat.RGB8 ? 255.0 : 1.0;
			return FromRgb(x[0] / n, x[1] / n, x[2] / n, a);
		}

		/// <summary>Gets the HEX string for a color, using AARRGGBB syntax for transparent colors.</summary>
		public static string Hex(Color c) => c.ScA < 1 ? $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}" : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
		/// <summary>Formats one numeric color value using precision appropriate for a color format.</summary>
		public static string Number(double x, ColorFormat f) => x.ToString(f switch { ColorFormat.RGBFloat => "0.#########", ColorFormat.RGB8 => "0", _ => "0.###" }, System.Globalization.CultureInfo.InvariantCulture);

		/// <summary>Formats all displayed components for a color in a selected color format.</summary>
		public static string Format(Color c, ColorFormat f) => f == ColorFormat.HEX ? Hex(c) : string.Join(", ", Values(c, f).Select(x => Number(x, f)));
	}
}
