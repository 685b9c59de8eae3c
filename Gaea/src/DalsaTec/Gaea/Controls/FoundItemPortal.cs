/*
 * A search result for a port, built with the parameterless base constructor and typed as Portals.
 */
using System;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Controls;

public class FoundItemPortal : FoundItem
{
    public FoundItemPortal(Port port)
    {
        Type = SearchItemType.Portals;
        Name = port.Name;
        Port = port;
    }

    public Port Port { get; set; }
}
