namespace DalsaTec.Gaea.Engine.Fx;

/// <summary>
/// Contains caching information
/// </summary>
public class CacheEventArgs : EventArgs
{
    private int fNodeId;
    private string fPortName;

    /// <summary>
    /// The node ID requesting a cache
    /// </summary>
    public int NodeId
    {
        get { return fNodeId; }
        set { fNodeId = value; }
    }

    /// <summary>
    /// The port to specifically remove
    /// </summary>
    public string PortName
    {
        get { return fPortName; }
        set { fPortName = value; }
    }

    /// <summary>
    /// Blank Constructor
    /// </summary>
    public CacheEventArgs()
    {
    }


    /// <summary>
    /// Node ID Constructor
    /// </summary>
    public CacheEventArgs(int nodeId)
    {
        NodeId = nodeId;
        // A null port means the event concerns every port of the node.
        PortName = null;
    }

    /// <summary>
    /// Port/Node ID constructor
    /// </summary>
    public CacheEventArgs(int nodeId, string portName)
    {
        this.NodeId = nodeId;
        this.PortName = portName;
    }
}
