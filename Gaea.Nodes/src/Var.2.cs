/*
 * Updates a named variable shared across the asset's graph and outputs an empty map. In Modify
 * mode each Build reapplies Expression to the variable's current value, so repeated builds
 * compound, and SetToDefaultValue resets that value to DefaultValue.
 */
using System;
using System.Globalization;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[ToolboxAttribute(NodeCategory.Util)]
[Name("Var")]
[Family("Utilities")]
[ShortCode("var")]
[Classification(Classification.None)]
public class Var : Node
{
    private VariableEdit _editMode = VariableEdit.Modify;

    private string _variableName = "";

    private string _expression = "";

    private string _defaultValue = "";

    public Var()
    {
        Name = "Variable";
    }

    [Parameter(Parameters.Graph, VariableEdit.Modify, 0.0f, 1f)]
    public VariableEdit EditMode
    {
        get => _editMode;
        set => _editMode = value;
    }

    [Parameter(Parameters.Code)]
    public string VariableName
    {
        get => _variableName;
        set => _variableName = value;
    }

    [Parameter(Parameters.Code)]
    public string Expression
    {
        get => _expression;
        set => _expression = value;
    }

    [Parameter(Parameters.Code)]
    public string DefaultValue
    {
        get => _defaultValue;
        set => _defaultValue = value;
    }


    /// <summary>The variables of the asset being built.</summary>
    private static Dictionary<string, Variable> GraphVariables => AssetAutomation.Variables;

    internal override void Build()
    {
        // The image output is always an empty map; the node's effect is the variable update.
        Map dst = Map.Empty(true);
        if (EditMode == VariableEdit.Modify)
        {
            // The dictionary indexer is used, so an unknown VariableName throws
            // KeyNotFoundException.
            Variable variable = GraphVariables[VariableName];
            Log.Verbose($"Var Build - Initial variable value {variable.Value}");
            // Increment variables are evaluated as float. Delta variables are evaluated as int and
            // truncated by the cast, so an expression yielding 4.7 stores 4. Any other type keeps
            // its value. Conversion uses the invariant culture, so for Increment a stored "2.5"
            // parses the same on any locale.
            variable.Value = ((!(variable.Type == VarType.Increment)) ? ((!(variable.Type == VarType.Delta)) ? ((object)variable.Value) : ((object)(int)MathX.EvaluateExpression(Expression, Convert.ToInt32(variable.Value, CultureInfo.InvariantCulture)))) : ((object)MathX.EvaluateExpression(Expression, Convert.ToSingle(variable.Value, CultureInfo.InvariantCulture))));
            Log.Verbose($"Var Build - Computed value {variable.Value}");
        }
        Commit(dst, true, true);
    }

    internal void SetToDefaultValue()
    {
        if (EditMode == VariableEdit.Modify)
        {
            Variable variable = GraphVariables[VariableName];
            // Stores the DefaultValue string unchanged; Build converts it to a number on the next
            // update.
            variable.Value = DefaultValue;
        }
    }
}
