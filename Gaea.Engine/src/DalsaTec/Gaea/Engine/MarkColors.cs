/*
 * Turns hex strings into Color values, either from the randoms table, chosen by index or at
 * random, or from named properties. RandomSet draws one index and passes it to Random, so the
 * index and color it returns always match.
 */
using System;

namespace DalsaTec.Gaea.Engine
{
	public static class MarkColors
	{
		/// <summary>
		/// Random(i) and RandomSet read entries by position, so reordering this table changes which
		/// color an index yields.
		/// </summary>
		public static string[] randoms = new string[] { "#000000", "#63c5da", "#00ff00", "#fff781", "#ececec", "#db2828",
			 "#f2711c", "#fbbd08", "#b5cc18", "#21ba45",
			  "#00b5ad", "#2185d0", "#00d4fb", "#a333c8", "#dd4bb9",
			  "#408080"
		};
		public static Color Random(int? i = null)
		{
			try
			{
				// With no argument, the index is uniform over zero to randoms.Length minus one,
				// since Next excludes its upper bound.
				return new Color(randoms[i ?? System.Random.Shared.Next(0, randoms.Length)]);
			}
			catch(Exception)
			{
				// Any exception, such as i = 17 with the seventeen entries shown, returns Magenta
				// instead of propagating.
				return Magenta;
			}
		}
		public static (int, Color) RandomSet()
		{
			var index = System.Random.Shared.Next(0, randoms.Length);
			var color = Random(index);
			return (index, color);
		}
		/// <summary>
		/// Each access constructs a new Color.
		/// </summary>
		public static Color Orange
		{
			get
			{
				return new Color("#FF860D");
			}
		}
		public static Color LightOrange
		{
			get
			{
				return new Color("#FD601A");
			}
		}
		
		public static Color Yellow
		{
			get
			{
				return new Color("#FDCD02");
			}
		}
		public static Color Lime
		{
			get
			{
				return new Color("#7FFF00");
			}
		}
		public static Color Olive
		{
			get
			{
				return new Color("#408080");
			}
		}
		public static Color Green
		{
			get
			{
				return new Color("#408000");
			}
		}
		public static Color Teal
		{
			get
			{
				return new Color("#408080");
			}
		}
		public static Color DarkBlue
		{
			get
			{
				return new Color("#408080");
			}
		}
		public static Color Blue
		{
			get
			{
				return new Color("#2185d0");
			}
		}
		public static Color Purple
		{
			get
			{
				return new Color("#800080");
			}
		}
		public static Color Magenta
		{
			get
			{
				return new Color("#80008F");
			}
		}
		public static Color Pink
		{
			get
			{
				return new Color("#800080");
			}
		}
		public static Color Gray
		{
			get
			{
				return new Color("#808080");
			}
		}
		public static Color Tan
		{
			get
			{
				return new Color("#808040");
			}
		}
		public static Color DarkYellow
		{
			get
			{
				return new Color("#804000");
			}
		}
		public static Color Brown
		{
			get
			{
				return new Color("#804040");
			}
		}
	}
}
