/*
 * Defines how an editor value is bound: not bound, bound to a variable, bound to an expression, or
 * both.
 */
using System.Xml.Serialization;
using System.Windows.Controls;
using DalsaTec.Gaea.Logic;
using DalsaTec.Gaea.UI.Editor;
using DalsaTec.Gaea.UI.Controls;


namespace DalsaTec.Gaea.UI.Editor
{
	/// <summary>
	/// The values are explicit and skip 1, so None is 0 and Variable is 2. Both is its own value,
	/// 8, and not Variable | Expression, which would be 6.
	/// </summary>
	public enum BindType
	{
		None = 0,
		Variable = 2,
		Expression = 4,
		Both = 8
	}
}
