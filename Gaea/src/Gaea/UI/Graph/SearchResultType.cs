/*
 * Three kinds of search result; Node equals zero and is the default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gaea.UI.Graph
{
	public enum SearchResultType
	{
		Node,
		Portal,
		Preset
	}
}
