using System;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Nodes;

/// <summary>
/// Performs a mathematical operation between two input streams.
/// </summary>
[Name("Math")]
[Family("Utilities")]
[Toolbox(NodeCategory.None)]
[Classification(Classification.Blend)]
[ShortCode("mth")]
public class MathX : Node
{
    /// <summary>
    /// Input port b.
    /// </summary>
    const string PORT_B = "b";

    /// <summary>
    /// Input port c.
    /// </summary>
    const string PORT_C = "c";
         
    /// <summary>
    /// Expression to run.
    /// </summary>
    private string _expression = "";

    /// <summary>
    /// Open/close the expression editor
    /// </summary>
    private bool _openEditor = false;

    /// <summary>
    /// enable normalized coordinate space
    /// </summary>
    private bool _normalizedCoords = false;

    /// <summary>
    /// Creates math node.
    /// </summary>
    public MathX()
    {
        // The main input is renamed "a" so it matches how the expression refers to the maps
        // alongside b and c.
        Name = "Math";
        In.DisplayName = "a";
        // Ports b and c are optional, so an expression may use only a. Their maps can then be null
        // when passed to Evaluate.
        Ports.Add(new Port(PORT_B, PortType.Optional){DisplayName = PORT_B});
        Ports.Add(new Port(PORT_C, PortType.Optional){DisplayName = PORT_C});
    }

    /// <summary>
    /// Expression to run.
    /// </summary>
    [Parameter(Parameters.Standard)]
    public string Expression
    {
        get
        {
            return _expression;
        }
        set
        {
            _expression = value;
        }
    }

    /// <summary>
    /// Whether or not the expression editor should be open
    /// </summary>
    [Parameter(Parameters.Button, "terminal-2")]
    [Name("Open Editor")]
    [JsonIgnore]
    public bool OpenEditor
    {
        get
        {
            return _openEditor;
        }
        set
        {
            _openEditor = value;
        }
    }

    /// <summary>
    /// Whether or not to normalize the coordinate space
    /// </summary>
    [Parameter(false, 0f, 1f)]
    public bool NormalizedCoordinates
    {
        get
        {
            return _normalizedCoords;
        }
        set
        {
            _normalizedCoords = value;
        }
    }

    /// <summary>
    /// Update UI visibility and accent colors.
    /// </summary>
    internal override void UpdateUI()
    {
        // The expression field is always shown, whatever the state of the inputs.
        VisibilityTable["Expression"] = true;
    }

    /// <summary>
    /// Builds <see cref="MathX"/>.
    /// </summary>
    /// <exception cref="Exception"></exception>
    internal override void Build()
    {
        // Nothing here checks for null, so a missing a-input fails inside the Evaluate call
        // instead of with a node error.
        Map incoming = In.GetCopy();
        Map inB = GetMap(PORT_B);
        Map inC = GetMap(PORT_C);

        string expression = Expression;
        // The result is forced to the context resolution, so inputs at other resolutions still
        // produce output at the graph's size.
        string expressionResult = incoming.Evaluate(expression, out Map newMap, inB, inC, new Map.Opt {ForceResolution = context.Resolution, NormalizedCoordinates = NormalizedCoordinates});

        //early out
        if (!string.IsNullOrEmpty(expressionResult))
        {
            // Any non-empty string from Evaluate is treated as an error message. An empty or null
            // result means success, and newMap is committed.
            throw ExHelper.NodeFailed(expressionResult);
        }

        // Commit is only reached after a successful evaluation.
        Commit(newMap);
    }

    /// <summary>
    /// Given a math expression in string format, run and return the calculation.
    /// </summary>
    /// <param name="expression"></param>
    /// <param name="incoming"></param>
    /// <param name="mapB"></param>
    /// <param name="mapC"></param>
    /// <returns></returns>
    internal string RunComputation(string expression, Map incoming, Map mapB = null, Map mapC = null)
    {
        //run the actual expression        
        string value = incoming.Evaluate(expression, out Map newMap, mapB, mapC, new Map.Opt {ForceResolution = incoming.Resolution, NormalizedCoordinates = NormalizedCoordinates});

        // The map produced here is discarded, and only the error text is returned. Unlike Build,
        // the resolution comes from the incoming map and not from the context.
        return value;
        
    }
}
