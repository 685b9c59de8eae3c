/*
 * Keeps the current asset's automation data: named variables, node-to-variable bindings and
 * per-parameter expressions, all reached through EngineSession on every access. Parameter values
 * pass through ResolveFloat, which puts the base value into a stored expression and evaluates it,
 * falling back to the base value on failure. Edits call U.Add before they change the dictionary or
 * binding list, then raise VariableChanged for a single variable or VariablesRefreshed for wider
 * changes. Importers turn a JSON object or comma-separated lines into name/value string maps, and
 * CreateVariableFromProperty builds typed variables from a property's ParameterAttribute.
 */
using Jace;
using Jace.Execution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using EngineSession = global::ProjectSession;

// ReSharper disable once CheckNamespace
static class AssetAutomation
{
    public delegate void VariableChangedHandler(Variable v);

    public delegate void VariableRefreshHandler(Variable v);

    internal static string[] TypeLabels = new[]
    {
        "Red", "Green", "Blue", "Cyan", "Magenta", "Yellow", "Black"
    };


    #region General

    /// <summary>
    /// These three properties look up the collections again on each access, so after the current
    /// project or asset changes they return that asset's collections.
    /// </summary>
    internal static Dictionary<string, Variable> Variables => EngineSession.project.CurrentAsset.Automation.Variables;

    internal static List<VarBinding> Bindings => EngineSession.project.CurrentAsset.Automation.Bindings;

    internal static Dictionary<string, string> Expressions => EngineSession.project.CurrentAsset.Automation.Expressions;

    //Base will be expression if exists
    internal static float ResolveFloat(string name, float baseVal)
    {
        // Example: with Expressions["Height"] = "x*2" and baseVal 3 the result is 6; a name
        // without an entry returns baseVal unchanged.
        return !Expressions.ContainsKey(name) ? baseVal : EvaluateExpression(Expressions[name], baseVal);
    }

    // Whenever we need to calculate an expression
    internal static float EvaluateExpression(string expression, float parentValue)
    {
        try
        {
            // Invariant culture keeps the decimal point a dot, so 2.5 turns "x+1" into "(2.5)+1"
            // (3.5) even in locales that write "2,5". Only a standalone x is replaced, so names
            // such as max keep their x, and the brackets keep a negative value whole in "x^2".
            var result =
                ExpressionEvaluator.TryCalculate(Regex.Replace(expression, @"\bx\b", "(" + parentValue.ToString(CultureInfo.InvariantCulture) + ")")
                )!.Value;

            return result;
        }
        catch (Exception ex)
        {
            MathHelpers.LogError(ex, "Expression Calculation Failed");
        }

        // Any failure is logged and the unmodified parentValue is returned, so a bad expression
        // acts as if none were set.
        return parentValue;
    }

    internal static void RemoveBindingsForNode(int node)
    {
        //Binding is no more, lets fix all the expressions
        Bindings.RemoveAll(x => x.Node == node);

        //Update ALL variables
        RaiseVariablesRefreshed(null);
    }

    #endregion

    public static event VariableChangedHandler VariableChanged;

    public static void RaiseVariableChanged(Variable? v)
    {
        // Returning early when nothing is subscribed avoids invoking a null delegate.
        if (VariableChanged == null)
            return;

        VariableChanged(v);
    }

    public static event VariableRefreshHandler VariablesRefreshed;

    internal static void RaiseVariablesRefreshed(Variable? v = null)
    {
        if (VariablesRefreshed == null)
            return;

        VariablesRefreshed(v);
    }

    #region Variables As Node Properties

    internal static string SerializeVariables()
    {
        // With no variables the result is an empty string, not an empty fragment.
        if (!Variables.Any())
            return string.Empty;

        var sb = new StringBuilder();

        foreach (var kp in Variables)
            sb.Append($"{Environment.NewLine}\"{kp.Key}\": \"{MathHelpers.QuoteIfNoLetters(kp.Value.Value.ToString()!)}\",");

        return sb.ToString();
    }

    internal static void SetVariableValue(string name, string value)
    {
        UndoManager.Add(UndoManager.GraphModified($"Changing Variable:{name} to:{value}"));

        // The raw text is stored first and RecastToType runs before listeners are notified,
        // because VariableChanged is raised only after both steps.
        Variables[name].Value = value;

        Variables[name].RecastToType();

        RaiseVariableChanged(Variables[name]);
    }

    //Adds or Sets a variable
    internal static void AddOrUpdateVariable(string name, Variable var, bool startFresh = false)
    {
        if (Variables.ContainsKey(name))
            Variables[name] = var;
        else
            Variables.Add(name, var);

        // startFresh suppresses the event; RenameVariable uses it so that it can raise a single
        // refresh at the end.
        if (!startFresh)
            RaiseVariableChanged(Variables[name]); //Changed but dont clear cache
    }

    #endregion

    #region Legacy Big-Ass JSON

    internal static Dictionary<string, string> ParseJsonPairs(string JSON)
    {
        var vars = new Dictionary<string, string>();

        try
        {
            // The text must be a JSON object; malformed text throws JsonReaderException before the
            // loop, which leaves the result empty. Nested objects come back as their JSON text,
            // and strings come back without quotes.
            var data = JObject.Parse(JSON);

            foreach (var prop in data.Properties())
                vars.Add(prop.Name, prop.Value.ToString());
        }
        catch (JsonReaderException e)
        {
            Log.Error("Error reading JSON" + e.Message);
        }

        return vars;
    }

    #endregion

    #region External CSV Vars

    internal static Dictionary<string, string> LoadKeyValueFile(string path)
    {
        // Reading sits outside the try, so a missing or unreadable file throws to the caller.
        var lines = File.ReadAllLines(path);

        var vars = new Dictionary<string, string>();

        try
        {
            foreach (var line in lines)
            {
                // Only the first two comma fields are used, so "a,b,c" gives a→b. A line without a
                // comma or a repeated key throws, which stops the import; earlier pairs are kept.
                // Example: "Seed,42" then "Blank" gives {Seed: "42"} and logs an error.
                var s = line.Split(',');
                vars.Add(s[0], s[1]);
            }
        }
        catch (Exception e)
        {
            Log.Error($"Error reading CSV{Environment.NewLine}{e.Message}");
        }

        return vars;
    }

    #endregion

    #region High Level Variable Functions

    internal static Variable CreateVariableFromProperty(string name, PropertyInfo property, object value = null)
    {
        // The int, float, Float2 and bool branches read Min, Max or Default from the attribute, so
        // those properties need ParameterAttribute.
        var paraAttr = property.GetCustomAttribute<ParameterAttribute>();

        var variable = new Variable
        {
            Name = name
        };

        if (property.PropertyType == typeof(int))
        {
            variable.Type = VarType.Int;

            variable.Min = Convert.ToInt32(paraAttr.Min);
            variable.Max = Convert.ToInt32(paraAttr.Max);
            // A supplied value wins over the attribute default.
            variable.Value = value != null ? Convert.ToInt32(value) : Convert.ToInt32(paraAttr.Default);
        }
        else if (property.PropertyType == typeof(float))
        {
            variable.Type = VarType.Float;
            variable.Min = Convert.ToSingle(paraAttr.Min);
            variable.Max = Convert.ToSingle(paraAttr.Max);

            variable.Value = value != null ? Convert.ToSingle(value) : Convert.ToSingle(paraAttr.Default);
        }
        else if (property.PropertyType == typeof(Float2))
        {
            variable.Type = VarType.Range;
            variable.Min = Convert.ToSingle(paraAttr.Min);
            variable.Max = Convert.ToSingle(paraAttr.Max);
            // Without a value the range spans the whole allowed interval, e.g. Min 0 and Max 1
            // give Float2(0, 1).
            variable.Value = value != null ? (Float2)value : new Float2((float)variable.Min, (float)variable.Max);
        }
        else if (property.PropertyType == typeof(bool))
        {
            variable.Type = VarType.Bool;
            variable.Value = value != null
                ? Convert.ChangeType(value, property.PropertyType)
                : Convert.ChangeType(paraAttr.Default, property.PropertyType);
        }
        else if (property.PropertyType == typeof(string))
        {
            variable.Type = VarType.Text;
            variable.Value = value;
        }
        else if (property.PropertyType == typeof(Enum) || property.PropertyType.BaseType == typeof(Enum))
        {
            // Enums are stored as their integer value, and ExtraData holds the names from
            // Enum.GetNames.
            variable.Value = Convert.ToInt32(value);

            variable.Type = VarType.Choice;
            variable.ExtraData = Enum.GetNames(property.PropertyType).ToList();
        }
        else if (property.PropertyType == typeof(Color))
        {
            // Colour variables take the property's name instead of the name passed in.
            variable.Name = property.Name;
            variable.Type = VarType.Color;
            variable.Value = value;
        }
        else
        {
            // Any other type falls back to Text with Value left unset.
            variable.Type = VarType.Text;
        }

        // Add to end
        variable.Order = Variables.Count;

        return variable;
    }

    internal static Type GetVariableClrType(Variable __instance)
    {
        // Choice maps to the Enum base type, not the property's concrete enum.
        return __instance.Type switch
        {
            VarType.Undefined => typeof(string),
            VarType.Float => typeof(float),
            VarType.Int => typeof(int),
            VarType.Range => typeof(Float2),
            VarType.Choice => typeof(Enum),
            VarType.Color => typeof(Color),
            VarType.Bool => typeof(bool),
            VarType.Decoration => typeof(VarUIDecoration),
            VarType.Text => typeof(string),
            _ => typeof(string)
        };
    }

    internal static void RemoveVariable(string name, bool silent = false)
    {
        if (!silent)
        {
            var message = "";

            // When not silent, an unknown name throws here before anything is removed; the silent
            // path goes straight to Remove.
            var variable = Variables[name];

            if (variable != null)
            {
                if (variable.Type == VarType.Decoration)
                {
                    // Only Separator and Label decorations give a message prefix; other
                    // decorations leave it empty.
                    message = variable.Value is VarUIDecoration decoration
                        ? decoration switch
                        {
                            VarUIDecoration.Separator => StringTable.Lookup(28754),
                            VarUIDecoration.Label => StringTable.Lookup(29076),
                            _ => message
                        }
                        : message;
                }
                else
                {
                    message = StringTable.Lookup(30401) + name;
                }
            }

            UndoManager.Add(UndoManager.GraphModified(message + StringTable.Lookup(30226)));
        }

        Variables.Remove(name);

        // Bindings refer to the variable by name, so they are dropped to leave none pointing at a
        // missing variable.
        Bindings.RemoveAll(x => x.Variable == name);

        RaiseVariablesRefreshed(null);
    }

    internal static void RenameVariable(string oldName, string newName)
    {
        UndoManager.Add(UndoManager.GraphModified(StringTable.Lookup(31736) + oldName + StringTable.Lookup(31730) + newName));

        var variable = Variables[oldName];
        variable.Name = newName;

        // The variable is removed and added again under the new key, and an existing variable with
        // newName is replaced. Bindings are then pointed at the new name, and a single refresh
        // carrying the renamed variable follows.
        Variables.Remove(oldName);

        AddOrUpdateVariable(newName, variable, true);

        Bindings.ForEach(x =>
        {
            if (x.Variable == oldName)
                x.Variable = newName;
        });

        RaiseVariablesRefreshed(variable);
    }

    #endregion
}
