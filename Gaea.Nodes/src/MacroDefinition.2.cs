using System;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Defines macro
/// </summary>
[Name("Macro")]
[Family("Routing")]
[Toolbox(NodeCategory.None)]
[Classification(Classification.Special)]
public class MacroDefinition : Node
{

    /// <summary>
    /// Defines macro
    /// </summary>
    public MacroDefinition()
    {
        // The node's display name is set here; FriendlyName and Author are separate properties, so
        // MacroId does not change with it.
        Name = "Macro Input";
        // The macro's own input is optional, so a macro can be defined with nothing connected to
        // it.
        In.Type = PortType.Optional;
        Out.Type = PortType.Special;
    }

    /// <summary>
    /// Defines metadata
    /// </summary>   
    [Parameter(Parameters.Hidden)]
    public string MacroId => Author + ":" + FriendlyName;

    /// <summary>
    /// Defines macro
    /// </summary>  
    [Parameter(Parameters.Standard)]
    public string FriendlyName { get; set; } = "Macro";

    /// <summary>
    /// Defines macro
    /// </summary>
    [Parameter(Parameters.Standard)]
    public string Author { get; set; } = "DalsaTec";

     /// <summary>
    /// Defines macro
    /// </summary>
    [Parameter(Parameters.Standard)]
    public string Description { get; set; } = "";


    /// <summary>
    /// Exports macro
    /// </summary>   
    [Parameter(Parameters.Button, "terminal-2")]
    [Name("Export Macro")]
    [JsonIgnore]
    public bool ExportMacro{ get; set; } = false;
}
