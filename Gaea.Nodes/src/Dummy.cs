/*
 * Stands in for a node type that could not be loaded, keeping the type name and data text from the
 * saved file in two hidden parameters while passing its input through.
 */
namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Used as a placeholder for nodes that were removed from Core.
/// </summary>
[Name("Dummy")]
[Family("Routing")]
[Toolbox(NodeCategory.Routing)]
[Classification(Classification.Utility | Classification.Internal)]
[ShortCode("dum")]
public class Dummy : Node
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Dummy" /> class.
    /// </summary>
    public Dummy()
    {
        Name = "Dummy";
    }

    /// <summary>
    /// The missing node type that was present in the file.
    /// </summary>
    [Parameter(Parameters.Hidden)]
    public string? MissingNodeType
    {
        // Hidden parameter filled from the saved file; nothing in this class reads it.
        get;
        set;
    }

    /// <summary>
    /// The missing node data that was present in the file.
    /// </summary>
    [Parameter(Parameters.Hidden)]
    public string? MissingNodeData
    {
        get;
        set;
    }

    /// <summary>
    /// Builds this instance.
    /// </summary>
    internal override void Build()
    {
        // The stored type and data strings are never used here; the node only forwards a copy of
        // its input.
        Commit(In.Get().Copy());
    }
}
