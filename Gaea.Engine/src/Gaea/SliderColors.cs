/*
 * Thirty named slider colors with implicit values from yellowdark1 at 0 to orange2 at 29.
 */
namespace Gaea
{
	public enum SliderColors
	{
		yellowdark1,
		yellowdark2,
		yellowdark3,

		yellow1,
		yellow2,
		yellow3,
		green1,
		green2,
		green3,
		green4,
		green5,
		teal1,
		teal2,
		teal3,
		teal4,
		blue1,
		blue2,
		blue3,
		purple1,
		purple2,
		lavender1,
		lavender2,
		pink1,
		pink2,
		pink3,
		pink4,
		red1,
		red2,
		orange1,
		orange2
	}
}
