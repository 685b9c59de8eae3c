/*
 * Converts colors between hex strings, ImageMagick colors, System.Drawing colors, WPF media
 * colors, float, byte and Vector3 RGB triples, and HSB values, and builds WPF brushes from them.
 * Hex input always passes through MakeValidColorString before ColorFromHex splits it into
 * channels, so loosely written strings still parse. CMYK ImageMagick colors are turned into RGB
 * channel by channel through CMYKTORGB. The Sliders palette and the codes digit table are the only
 * shared state. HSBFromColor and ColorFromHSB use the same 0 to 1 ranges, so their results can be
 * fed into each other.
 */
using ImageMagick;
using System;
using System.Drawing;
using System.Numerics;
using System.Windows.Media;

namespace Gaea.Engine.Engine.Color
{
public static class ColorHelper
{
public static string[] Sliders = new string[]
{
"#dbba6a",
"#ad9559",
"#977723",
"#f6d973",
"#cdc172",
"#958e60",
"#86b065",
"#6e8a59",
"#52a779",
"#4d8f6c",
"#4d7e63",
"#00bda4",
"#20ac9a",
"#218a7c",
"#2a7172",
"#00a9fa",
"#1683b1",
"#376c99",
"#635a96",
"#575276",
"#cdaef1",
"#9482a9",
"#c96395",
"#bc5e8d",
"#9b576d",
"#df6475",
"#E24141",
"#C43434",
"#ECAA4B",
"#E8A333"
};
/// <summary>
/// Uppercase hex digits indexed by nibble value, read by StringFromColor.
/// </summary>
private static char[] codes = new char[16]
{
'0',
'1',
'2',
'3',
'4',
'5',
'6',
'7',
'8',
'9',
'A',
'B',
'C',
'D',
'E',
'F'
};
/// <summary>
/// Drops every non-hex character, such as '#' or spaces, keeps at most the first 8 digits, then
/// appends '0' until the length is 3, 4, 6 or 8. "#12345" becomes "12345" and then "123450", "#1"
/// becomes "100", and an empty string becomes "000".
/// </summary>
public static string MakeValidColorString(string hex)
{
string digits = hex;
for (int i = 0; i < digits.Length; i++)
{
char c = digits[i];
if ((c < 'a' || c > 'f') && (c < 'A' || c > 'F') && (c < '0' || c > '9'))
{
digits = digits.Remove(i, 1);
// Steps back so the character that shifted into position i is checked too.
i--;
}
}
if (digits.Length > 8)
{
digits = digits.Substring(0, 8);
}
// Always ends, because the length is already capped at 8 and 8 is accepted.
while (digits.Length <= 8 && digits.Length != 3 && digits.Length != 4 && digits.Length != 6 && digits.Length != 8)
{
digits += "0";
}
return digits;
}
/// <summary>
/// For non-CMYK colors the code reads bytes 0 to 2 as RGB and byte 3 as alpha. For CMYK it reads
/// bytes 0 to 3 as CMYK and byte 4 as alpha. A null color gives the all-zero default.
/// </summary>
public static System.Drawing.Color ToColor<TQuantumType>(this IMagickColor<TQuantumType> self) where TQuantumType : unmanaged
{
if (self == null) return default(System.Drawing.Color);
byte[] bytes = self.ToByteArray();
if (!self.IsCmyk)
{
return System.Drawing.Color.FromArgb(bytes[3], bytes[0], bytes[1], bytes[2]);
}
byte red = CMYKTORGB(bytes, 0);
byte green = CMYKTORGB(bytes, 1);
byte blue = CMYKTORGB(bytes, 2);
return System.Drawing.Color.FromArgb(bytes[4], red, green, blue);
}
private static byte CMYKTORGB(byte[] cmyk, int index)
{
// inverse255 is 1/255, so this is 255 - (C*(255-K)/255 + K), truncated: C=255, K=0 gives 0;
// C=0, K=128 gives 127.
double inverse255 = 0.00392156862745098;
return (byte)((double)byte.MaxValue - (inverse255 * (double)cmyk[index] * ((double)byte.MaxValue - (double)cmyk[3]) + (double)cmyk[3]));
}
/// <summary>
/// Accepts any string MagickColor parses. Alpha is dropped.
/// </summary>
public static System.Windows.Media.Color ColorFromString(string s)
{
System.Drawing.Color color = new MagickColor(s).ToColor();
return System.Windows.Media.Color.FromRgb(color.R, color.G, color.B);
}
/// <summary>
/// Alpha defaults to 255. With 4 or 8 digits alpha comes first, in ARGB order. With 3 or 4 digits
/// each digit is doubled, so "f80" gives ff, 88, 00.
/// </summary>
public static System.Windows.Media.Color ColorFromHex(string hex)
{
string digits = MakeValidColorString(hex);
byte alpha = byte.MaxValue;
byte red = 0;
byte green = 0;
byte blue = 0;
if (digits.Length == 3)
{
red = byte.Parse(digits.Substring(0, 1) + digits.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
green = byte.Parse(digits.Substring(1, 1) + digits.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
blue = byte.Parse(digits.Substring(2, 1) + digits.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
}
if (digits.Length == 4)
{
alpha = byte.Parse(digits.Substring(0, 1) + digits.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
red = byte.Parse(digits.Substring(1, 1) + digits.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
green = byte.Parse(digits.Substring(2, 1) + digits.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
blue = byte.Parse(digits.Substring(3, 1) + digits.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);
}
if (digits.Length == 6)
{
red = byte.Parse(digits.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
green = byte.Parse(digits.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
blue = byte.Parse(digits.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
}
if (digits.Length == 8)
{
alpha = byte.Parse(digits.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
red = byte.Parse(digits.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
green = byte.Parse(digits.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
blue = byte.Parse(digits.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
}
return System.Windows.Media.Color.FromArgb(alpha, red, green, blue);
}
/// <summary>
/// Gives six uppercase digits with no '#' and no alpha. (255,128,0) becomes "FF8000". The high
/// nibble comes from value &gt;&gt; 4 and the low nibble from value &amp; 0xF.
/// </summary>
public static string StringFromColor(System.Windows.Media.Color c)
{
byte[] channels = new byte[3]
{
c.R,
c.G,
c.B
};
char[] hexDigits = new char[channels.Length * 2];
for (int i = 0; i < channels.Length; i++)
{
int value = channels[i];
hexDigits[i * 2] = codes[value >> 4];
hexDigits[i * 2 + 1] = codes[value & 0xF];
}
return new string(hexDigits);
}
/// <summary>
/// Components are taken as 0 to 1 and truncated, so 0.5 gives 127.
/// </summary>
public static System.Windows.Media.Color ColorFromRGB(float red, float green, float blue)
{
byte r = (byte)((double)red * 255.0);
byte g = (byte)((double)green * 255.0);
byte b = (byte)((double)blue * 255.0);
return System.Windows.Media.Color.FromRgb(r, g, b);
}
public static System.Windows.Media.Color ColorFromRGB(byte red, byte green, byte blue)
{
return System.Windows.Media.Color.FromRgb(red, green, blue);
}
public static System.Windows.Media.Color ColorFromRGB(Vector3 color)
{
return ColorFromRGB(color.X, color.Y, color.Z);
}
/// <summary>
/// Same result as the Vector3 overload of ColorFromRGB.
/// </summary>
public static System.Windows.Media.Color ColorFromVector3(Vector3 color)
{
return ColorFromRGB(color);
}
/// <summary>
/// H, S and B are fractions from 0 to 1. H is scaled to degrees and wrapped below 360 before being
/// split into 60-degree sectors. When S is zero the hue is ignored and the result is a gray of
/// level B.
/// </summary>
public static System.Windows.Media.Color ColorFromHSB(double H, double S, double B)
{
double red = 0.0;
double green = 0.0;
double blue = 0.0;
byte b;
byte g;
byte r;
if (S == 0.0)
{
red = B;
blue = B;
green = B;
}
else
{
H *= 360.0;
while (H >= 360.0)
{
H -= 360.0;
}
H /= 60.0;
// Sector 0-5 of the wheel, with fraction the position inside it. H=0.5 gives sector 3,
// fraction=0, so (B(1-S), B, B).
int sector = (int)H;
double fraction = H - (double)sector;
double p = B * (1.0 - S);
double q = B * (1.0 - S * fraction);
double t = B * (1.0 - S * (1.0 - fraction));
switch (sector)
{
case 0:
red = B;
green = t;
blue = p;
break;
case 1:
red = q;
green = B;
blue = p;
break;
case 2:
red = p;
green = B;
blue = t;
break;
case 3:
red = p;
green = q;
blue = B;
break;
case 4:
red = t;
green = p;
blue = B;
break;
case 5:
red = B;
green = p;
blue = q;
break;
}
}
r = (byte)(red * 255.0);
g = (byte)(green * 255.0);
b = (byte)(blue * 255.0);
return System.Windows.Media.Color.FromRgb(r, g, b);
}
/// <summary>
/// Writes H, S and B as fractions from 0 to 1 and ignores alpha. A gray gives H=0 and S=0, because
/// the hue is only computed when max &gt; min.
/// </summary>
public static void HSBFromColor(System.Windows.Media.Color C, ref double H, ref double S, ref double B)
{
byte r = C.R;
byte g = C.G;
byte b = C.B;
int max = r;
int min = r;
if (g > max)
{
max = g;
}
else if (g < min)
{
min = g;
}
if (b > max)
{
max = b;
}
else if (b < min)
{
min = b;
}
double maxValue = (double)max / 255.0;
double minValue = (double)min / 255.0;
double brightness = maxValue;
double saturation = (maxValue > 0.0) ? ((maxValue - minValue) / maxValue) : 0.0;
double hue = 0.0;
if (max > min)
{
// scale times a byte difference divides by max-min in bytes: pure green (0,255,0) gives 2, so 120
// degrees, H=1/3.
double scale = 1.0 / ((maxValue - minValue) * 255.0);
hue = ((max == r) ? (0.0 + scale * (double)(g - b)) : ((max == g) ? (2.0 + scale * (double)(b - r)) : (4.0 + scale * (double)(r - g))));
hue *= 60.0;
// The hue is negative when red is the largest channel and blue exceeds green. For example,
// (255,0,128) gives about -30 degrees, which becomes 330.
if (hue < 0.0)
{
hue += 360.0;
}
}
H = hue / 360.0;
S = saturation;
B = brightness;
}
public static System.Windows.Media.Color ColorFromAHSB(double A, double H, double S, double B)
{
System.Windows.Media.Color result = ColorFromHSB(H, S, B);
// Alpha is rounded while the color channels are truncated, so A=0.5 gives 128.
result.A = (byte)Math.Round(A * 255.0);
return result;
}
public static SolidColorBrush CreateBrush(string hex)
{
return new SolidColorBrush(ColorFromHex(hex));
}
public static SolidColorBrush SliderBrush(SliderColors color)
{
// The integer value of the enum indexes Sliders. The leading '#' is stripped inside ColorFromHex.
return new SolidColorBrush(ColorFromHex(Sliders[(int)color]));
}
}
}
