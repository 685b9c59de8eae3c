/*
 * A search result that wraps a graph port and is named by the port's label.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.UI.Controls
{
	public class FoundItemPortal : FoundItem
	{
		public Port Port { get; set; }

		public FoundItemPortal(Port port)
		{
			Type = SearchItemType.Port;
			Name = port.Label();
			Port = port;
		}
	}
}
