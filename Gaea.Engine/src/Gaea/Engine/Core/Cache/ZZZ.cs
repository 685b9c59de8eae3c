/*
 * Defines cache levels, node display formats, node classes and port kinds, plus the ZZA node
 * contract of identity, names, flags, parameters, ports and the YC call on heightfields.
 */
using System;
using Gaea.Engine.Core.Node;
using Gaea.Engine.Core.Parameters;

namespace Gaea.Engine.Core.Cache
{
	[Serializable]
	public enum CacheLevel
	{
		/// <summary>
		/// Because None is -1, the default value 0 of an unset CacheLevel is Preview, not None.
		/// </summary>
		None = -1,
		Preview = 0,
		Intermediate = 1,
		Final = 2,
		All = 3
	}
}

namespace Gaea.Engine.Core.Node
{
	[Serializable]
	public enum DisplayFormat
	{
		/// <summary>
		/// Values are explicit, so Default is 3 and Any is 4 whatever the member order.
		/// </summary>
		Terrain = 0,
		Mask = 1,
		Bitmap = 2,
		Default = 3,
		Any = 4
	}

	[Serializable]
	public enum NodeClass
	{
		Primitive = 0,
		Maker = 1,
		Filter = 2,
		Adjustment = 3,
		Erosion = 4,
		Combiner = 5,
		Input = 6,
		Output = 7,
		Color = 8,
		Preview = 9,
		Selector = 10,
		DataMap = 11,
		Portal = 12,
		Logic = 13,
		Agnostic = 14,
		Snow = 15,
		Water = 16,
		LookDev = 17,
		Render = 18,
		Arboreal = 19
	}

	[Serializable]
	public enum PortType
	{
		In,
		Out,
		Mask,
		Param,
		Private
	}
}

namespace A
{
	public interface ZZA
	{
		Guid Id { get; set; }
		NodeClass NodeType { get; set; }
		string DisplayName { get; set; }
		string FileName { get; set; }
		bool IsPinned { get; set; }
		bool IsBypassed { get; set; }
		bool IsSavable { get; set; }
		bool IsSaving { get; set; }
		bool IsBroken { get; set; }
		bool IsTileBlended { get; set; }
		string Name { get; set; }
		ParamList Parameters { get; set; }
		PortList Ports { get; set; }
		/// <summary>
		/// Both heightfield arguments are passed by ref, so an implementation can replace the
		/// caller's array and heightfield references, not only their contents.
		/// </summary>
		bool YC(A.FZA C, ref Gaea.Engine.Core.Cache.Heightfield[] S, ref Gaea.Engine.Core.Cache.Heightfield E);
	}
}
