using System;

#pragma warning disable CS0472

namespace A
{
	/// <summary>
	/// With no constructor declared, the class gets a public parameterless one, but since the class
	/// is internal it can only be created inside this assembly.
	/// </summary>
	internal sealed class ZZM
	{
		/// <summary>
		/// A static readonly field can be set only by its own class's initializer or static
		/// constructor; with neither present, C stays null.
		/// </summary>
		internal static readonly ZZM C;
	}

	internal sealed class ZPM
	{
		internal static readonly ZPM C;
	}

	internal sealed class ZQM
	{
		internal static readonly ZQM C;
	}
	internal sealed class ZRM
	{
		internal static readonly ZRM C;
	}
	internal sealed class ZSM
	{
		internal static readonly ZSM C;
	}
	internal sealed class ZTM
	{
		internal static readonly ZTM C;
	}
	internal sealed class ZUM
	{
		internal static readonly ZUM C;
	}
	internal sealed class ZVM
	{
		internal static readonly ZVM C;
	}
	internal sealed class ZWM
	{
		internal static readonly ZWM C;
	}
	internal sealed class ZXM
	{
		internal static readonly ZXM C;
	}
	internal sealed class ZYM
	{
		internal static readonly ZYM C;
	}


	internal sealed class ZZP
	{
		internal static readonly ZZP C;
	}
	internal sealed class ZPP
	{
		internal static readonly ZPP C;
	}
	internal sealed class ZQP
	{
		internal static readonly ZQP C;
	}
	internal sealed class ZRP
	{
		internal static readonly ZRP C;
	}
	internal sealed class ZSP
	{
		internal static readonly ZSP C;
	}
	internal sealed class ZTP
	{
		internal static readonly ZTP C;
	}
	internal sealed class ZUP
	{
		internal static readonly ZUP C;
	}
	internal sealed class ZVP
	{
		internal static readonly ZVP C;
	}
	internal sealed class ZWP
	{
		internal static readonly ZWP C;
	}
	internal sealed class ZXP
	{
		internal static readonly ZXP C;
	}
	internal sealed class ZYP
	{
		internal static readonly ZYP C;
	}


	/// <summary>
	/// ZZT, like ZTT and ZXA below, carries two self-typed fields, C and S, and both stay null by
	/// the same rule.
	/// </summary>
	internal sealed class ZZT
	{
		internal static readonly ZZT C; 
		/// <summary>
		/// In a sealed class, protected internal reaches no further than internal, because no type
		/// can derive from it to use the protected part.
		/// </summary>
		protected internal static readonly ZZT S;
	}
	internal sealed class ZPT
	{
		protected internal static readonly ZPT C;
	}
	internal sealed class ZQT
	{
		internal static readonly ZQT C;
	}
	internal sealed class ZRT
	{
		internal static readonly ZRT C;
	}
	internal sealed class ZST
	{
		protected internal static readonly ZST C;
	}
	internal sealed class ZTT
	{
		internal static readonly ZTT C;
		protected internal static readonly ZTT S;
	}
	internal sealed class ZUT
	{
		internal static readonly ZUT C;
	}
	internal sealed class ZVT
	{
		protected internal static readonly ZVT C;
	}
	internal sealed class ZWT
	{
		internal static readonly ZWT C;
	}
	internal sealed class ZXT
	{
		internal static readonly ZXT C;
	}
	internal sealed class ZYT
	{
		internal static readonly ZYT C;
	}


	internal sealed class ZZV
	{
		internal static readonly ZZV C;
	}
	internal sealed class ZPV
	{
		internal static readonly ZPV C;
	}
	internal sealed class ZQV
	{
		internal static readonly ZQV C;
	}
	internal sealed class ZRV
	{
		internal static readonly ZRV C;
	}
	internal sealed class ZSV
	{
		internal static readonly ZSV C;
	}
	internal sealed class ZTV
	{
		internal static readonly ZTV C;
	}
	internal sealed class ZUV
	{
		internal static readonly ZUV C;
	}
	internal sealed class ZVV
	{
		internal static readonly ZVV C;
	}
	internal sealed class ZXV
	{
		internal static readonly ZXV C;
	}
	internal sealed class ZYV
	{
		internal static readonly ZYV C;
	}


	internal sealed class ZZZ
	{
		internal static readonly ZZZ C;
	}
	internal sealed class ZPZ
	{
		internal static readonly ZPZ C;
	}
	internal sealed class ZQZ
	{
		internal static readonly ZQZ C;
	}
	internal sealed class ZRZ
	{
		internal static readonly ZRZ C;
	}
	internal sealed class ZSZ
	{
		internal static readonly ZSZ C;
	}
	internal sealed class ZTZ
	{
		internal static readonly ZTZ C;
	}
	internal sealed class ZUZ
	{
		internal static readonly ZUZ C;
	}
	internal sealed class ZVZ
	{
		internal static readonly ZVZ C;
	}
	internal sealed class ZWZ
	{
		internal static readonly ZWZ C;
	}
	internal sealed class ZYZ
	{
		internal static readonly ZYZ C;
	}


	internal sealed class ZUA
	{
		internal static readonly ZUA C;
	}
	internal sealed class ZWA
	{
		internal static readonly ZWA C;
	}
	/// <summary>
	/// The access levels are the reverse of ZZT's here, with C protected internal and S internal,
	/// which in a sealed class comes to the same reach.
	/// </summary>
	internal sealed class ZXA
	{
		protected internal static readonly ZXA C;
		internal static readonly ZXA S;
	}
	internal sealed class ZYA
	{
		protected internal static readonly ZYA C;
	}


	internal sealed class ZTI
	{
		internal static readonly ZTI C;
	}
	internal sealed class ZVI
	{
		internal static readonly ZVI C;
	}
}

namespace Gaea.Engine.Core.Parameters 
{
	/// <summary>
	/// Open, Save and Directory take the values 0, 1 and 2 in declaration order.
	/// </summary>
	public enum OpenDialogType 
	{
		Open,
		Save,
		Directory
	}

	/// <summary>
	/// Twelve members run from Double at 0 to Curve at 11; inserting or reordering one changes the
	/// integer behind every later name.
	/// </summary>
	[Serializable]
	public enum ParamaterType 
	{
		Double,
		Integer,
		Color,
		String,
		Choice,
		Boolean,
		Guid,
		Object,
		Divider,
		Stroke,
		Range,
		Curve
	}
}

namespace Gaea.Processors.Curve
{
	/// <summary>
	/// Linear is 0, so a default CurveType is Linear.
	/// </summary>
	public enum CurveType { Linear, CatmullRom, B_Spline, }
}
