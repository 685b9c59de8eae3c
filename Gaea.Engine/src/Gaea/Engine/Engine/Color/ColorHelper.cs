using ImageMagick;
using System;
using System.Drawing;
using System.Numerics;
using System.Windows.Media;

namespace Gaea.Engine.Engine.Color
{
public static class ColorHelper
{
/// <summary>
/// SliderBrush indexes this array by SliderColors value, so reordering entries changes each
/// slider's colour.
/// </summary>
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
/// Uppercase digits, so StringFromColor always emits uppercase hex.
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
/// Strips every non-hex character, keeps at most 8 digits, then pads with '0' to length 3, 4, 6 or
/// 8. Empty input gives "000"; "12345" gives "123450".
/// </summary>
public static string MakeValidColorString(string S)
{
string Q = S;
for (int T = 0; T < Q.Length; T++)
{
char c = Q[T];
if ((c < 'a' || c > 'f') && (c < 'A' || c > 'F') && (c < '0' || c > '9'))
{
Q = Q.Remove(T, 1);
T--;
}
}
if (Q.Length > 8)
{
Q = Q.Substring(0, 8);
}
while (Q.Length <= 8 && Q.Length != 3 && Q.Length != 4 && Q.Length != 6 && Q.Length != 8)
{
Q += "0";
}
return Q;
}
public static System.Drawing.Color ToColor<TQuantumType>(this IMagickColor<TQuantumType> self) where TQuantumType : unmanaged
{
if (self == null) return default(System.Drawing.Color);
// Non-CMYK bytes are read as R, G, B, alpha; CMYK bytes as C, M, Y, K, alpha.
byte[] F = self.ToByteArray();
if (!self.IsCmyk)
{
return System.Drawing.Color.FromArgb((int)F[3], (int)F[0], (int)F[1], (int)F[2]);
}
byte r = CMYKTORGB(F, 0);
byte o = CMYKTORGB(F, 1);
byte b = CMYKTORGB(F, 2);
return System.Drawing.Color.FromArgb((int)F[4], (int)r, (int)o, (int)b);
}
private static byte CMYKTORGB(byte[] B, int index)
{
// N is 1/255, so this is 255 - (C*(255-K)/255 + K), truncated: C=255, K=0 gives 0; C=0, K=128
// gives 127.
double N = 0.00392156862745098;
return (byte)((double)byte.MaxValue - (N * (double)B[index] * ((double)byte.MaxValue - (double)B[3]) + (double)B[3]));
}
public static System.Windows.Media.Color ColorFromString(string s)
{
// The parsed alpha is dropped, so the result is always opaque.
System.Drawing.Color F = new MagickColor(s).ToColor();
return System.Windows.Media.Color.FromRgb(F.R, F.G, F.B);
}
public static System.Windows.Media.Color ColorFromHex(string S)
{
string Q = MakeValidColorString(S);
// Alpha defaults to 255. Only the 4- and 8-digit forms set it, and they put it first, as AARRGGBB.
// Short forms double each digit: "f80" gives FF, 88, 00.
byte G = byte.MaxValue;
byte R = 0;
byte B = 0;
byte F = 0;
if (Q.Length == 3)
{
R = byte.Parse(Q.Substring(0, 1) + Q.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
B = byte.Parse(Q.Substring(1, 1) + Q.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
F = byte.Parse(Q.Substring(2, 1) + Q.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
}
if (Q.Length == 4)
{
G = byte.Parse(Q.Substring(0, 1) + Q.Substring(0, 1), System.Globalization.NumberStyles.HexNumber);
R = byte.Parse(Q.Substring(1, 1) + Q.Substring(1, 1), System.Globalization.NumberStyles.HexNumber);
B = byte.Parse(Q.Substring(2, 1) + Q.Substring(2, 1), System.Globalization.NumberStyles.HexNumber);
F = byte.Parse(Q.Substring(3, 1) + Q.Substring(3, 1), System.Globalization.NumberStyles.HexNumber);
}
if (Q.Length == 6)
{
R = byte.Parse(Q.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
B = byte.Parse(Q.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
F = byte.Parse(Q.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
}
if (Q.Length == 8)
{
G = byte.Parse(Q.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
R = byte.Parse(Q.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
B = byte.Parse(Q.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
F = byte.Parse(Q.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
}
return System.Windows.Media.Color.FromArgb(G, R, B, F);
}
/// <summary>
/// Six digits with no '#' and no alpha, so ColorFromHex reads the result back as opaque.
/// </summary>
public static string StringFromColor(System.Windows.Media.Color c)
{
byte[] array = new byte[3]
{
c.R,
c.G,
c.B
};
char[] array2 = new char[array.Length * 2];
for (int i = 0; i < array.Length; i++)
{
int num = array[i];
array2[i * 2] = codes[num >> 4];
array2[i * 2 + 1] = codes[num & 0xF];
}
return new string(array2);
}
public static System.Windows.Media.Color ColorFromRGB(float red, float green, float blue)
{
// Scales from 0..1 and truncates rather than rounds: 0.5 gives 127.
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
public static System.Windows.Media.Color ColorFromVector3(Vector3 color)
{
return ColorFromRGB(color);
}
public static System.Windows.Media.Color ColorFromHSB(double H, double S, double B)
{
double num = 0.0;
double num2 = 0.0;
double num3 = 0.0;
byte b;
byte g;
byte r;
// Zero saturation gives a grey with every channel equal to B.
if (S == 0.0)
{
double num4 = B;
num = num4;
num3 = num4;
num2 = num4;
}
else
{
// H is a fraction of a full turn; values of 1 or more wrap, so 1.25 becomes 90 degrees.
H *= 360.0;
while (H >= 360.0)
{
H -= 360.0;
}
H /= 60.0;
// Sector 0-5 of the wheel, with num6 the position inside it. H=0.5 gives sector 3, num6=0, so
// (B(1-S), B, B).
int num5 = (int)H;
double num6 = H - (double)num5;
double num7 = B * (1.0 - S);
double num8 = B * (1.0 - S * num6);
double num9 = B * (1.0 - S * (1.0 - num6));
switch (num5)
{
case 0:
num = B;
num2 = num9;
num3 = num7;
break;
case 1:
num = num8;
num2 = B;
num3 = num7;
break;
case 2:
num = num7;
num2 = B;
num3 = num9;
break;
case 3:
num = num7;
num2 = num8;
num3 = B;
break;
case 4:
num = num9;
num2 = num7;
num3 = B;
break;
case 5:
num = B;
num2 = num7;
num3 = num8;
break;
}
}
r = (byte)(num * 255.0);
g = (byte)(num2 * 255.0);
b = (byte)(num3 * 255.0);
return System.Windows.Media.Color.FromRgb(r, g, b);
}
public static void HSBFromColor(System.Windows.Media.Color C, ref double H, ref double S, ref double B)
{
byte r = C.R;
byte g = C.G;
byte b = C.B;
int num = r;
int num2 = r;
if (g > num)
{
num = g;
}
else if (g < num2)
{
num2 = g;
}
if (b > num)
{
num = b;
}
else if (b < num2)
{
num2 = b;
}
double num3 = (double)num / 255.0;
double num4 = (double)num2 / 255.0;
double num5 = num3;
// Black gets saturation 0, avoiding division by zero.
double num6 = (num3 > 0.0) ? ((num3 - num4) / num3) : 0.0;
double num7 = 0.0;
// Greys keep hue 0.
if (num > num2)
{
// num8 times a byte difference divides by max-min in bytes: pure green (0,255,0) gives 2, so 120
// degrees, H=1/3.
double num8 = 1.0 / ((num3 - num4) * 255.0);
num7 = ((num == r) ? (0.0 + num8 * (double)(g - b)) : ((num == g) ? (2.0 + num8 * (double)(b - r)) : (4.0 + num8 * (double)(r - g))));
num7 *= 60.0;
if (num7 < 0.0)
{
num7 += 360.0;
}
}
// Returned as a fraction of a turn, the form ColorFromHSB takes.
H = num7 / 360.0;
S = num6;
B = num5;
}
public static System.Windows.Media.Color ColorFromAHSB(double A, double H, double S, double B)
{
System.Windows.Media.Color result = ColorFromHSB(H, S, B);
// Alpha is rounded, unlike the truncated RGB channels.
result.A = (byte)Math.Round(A * 255.0);
return result;
}
public static SolidColorBrush CreateBrush(string hex)
{
return new SolidColorBrush(ColorFromHex(hex));
}
public static SolidColorBrush SliderBrush(SliderColors color)
{
// A value beyond the 30 entries throws IndexOutOfRangeException.
return new SolidColorBrush(ColorFromHex(Sliders[(int)color]));
}
}
}
