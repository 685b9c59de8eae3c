/*
 * Outputs a blank map and, in modify mode, rewrites a registered variable by evaluating Expression
 * against that variable's current value. Build looks the variable up by VariableName in
 * VariableRegistry, evaluates only float and int variables, and stores the result back on the same
 * entry. SetToDefaultValue writes DefaultValue onto that same entry, again only in modify mode.
 */
using System;
using System.Globalization;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes.Core;
using Serilog;

namespace DalsaTec.Gaea.Nodes;

[ShortCode("var")]
[Toolbox(NodeCategory.Foundation)]
[Classification(Classification.Generate)]
[Family("Utilities")]
[Name("Var")]
public class Var : Node
{
	private VariableEdit editMode;

	private string variableName;

	private string expression;

	private string defaultValue;

	[Parameter(Parameters.Dropdown, VariableEdit.Modify, 0f, 1f)]
	public VariableEdit EditMode
	{
		get
		{
			return editMode;
		}
		set
		{
			editMode = value;
		}
	}

	[Parameter(Parameters.FreeformText)]
	public string VariableName
	{
		get
		{
			return variableName;
		}
		set
		{
			variableName = value;
		}
	}

	[Parameter(Parameters.FreeformText)]
	public string Expression
	{
		get
		{
			return expression;
		}
		set
		{
			expression = value;
		}
	}

	[Parameter(Parameters.FreeformText)]
	public string DefaultValue
	{
		get
		{
			return defaultValue;
		}
		set
		{
			defaultValue = value;
		}
	}

	public Var()
	{
		editMode = (VariableEdit)nv.ebp(1);
		int num = -29746 + 42684;
		variableName = ns.ebj(num);
		num = -29223 + 42172;
		expression = ns.ebj(num);
		num = -32190 + 45145;
		defaultValue = ns.ebj(num);
		num = -32308 + 45261;
		base.Name = ns.ebj(num);
	}

	internal override void Build()
	{
		Map arg = MapFactory.CreateBlank(nv.ebp(0) != 0);
		if (EditMode == VariableEdit.Modify)
		{
			// The variable is fetched by name with no presence check, so VariableName must match a
			// registered variable before Build runs in modify mode.
			Variable variable = VariableRegistry.Variables[VariableName];
			int num = -40635 + 56602;
			Log.Verbose($"{ns.ebj(num)}{variable.Value}");
			Variable variable2 = variable;
			VarType type = variable.Type;
			object value;
			// Float and int values are converted to their stored type and passed to Evaluate as the
			// expression's input. Any other type is written back unchanged.
			if (type == VarType.Float)
			{
				value = VariableRegistry.Evaluate(Expression, Convert.ToSingle(variable.Value, CultureInfo.InvariantCulture));
			}
			else if (type == VarType.Int)
			{
				value = VariableRegistry.Evaluate(Expression, Convert.ToInt32(variable.Value, CultureInfo.InvariantCulture));
			}
			else
			{
				value = variable.Value;
			}
			variable2.Value = value;
			num = -29847 + 44835;
			Log.Verbose($"{ns.ebj(num)}{variable.Value}");
		}
		// The blank map is committed in both modes, so the node always produces an output.
		Commit(arg, nv.ebp(1) != 0, nv.ebp(1) != 0);
	}

	internal void SetToDefaultValue()
	{
		if (EditMode == VariableEdit.Modify)
		{
			// Stores the DefaultValue string as it is, without converting it to the variable's
			// type as Build does.
			VariableRegistry.Variables[VariableName].Value = DefaultValue;
		}
	}
}
