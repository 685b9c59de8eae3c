/*
 * Keeps the automation variables, bindings and expressions of the project's current asset, and is
 * the one place the editor reads and changes them. SetVariableValue, RemoveVariable and
 * RenameVariable record an undo entry before they change anything. Changes to a variable raise
 * VariableUpdated, and changes to the list raise VariableListChanged, so listeners can refresh.
 * CreateVariableFromProperty builds variables from a node parameter's attribute by reflection, and
 * GetClrType maps a variable's type back to a CLR type. Variables can be written out as text, and
 * JSON or key-value files can be read into plain string dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

internal static class VariableStore
{
    /// <summary>
    /// Display labels for positions 0 to 6, as marked. A static initializer fills them once, when
    /// the class is first used, so they are never looked up again later.
    /// </summary>
    internal static string[] Labels = new[]
    {
        ResourceStrings.LookupString( //@"Undefined",
            30690
        ), // 0
        ResourceStrings.LookupString( //@"String",
            30483
        ), // 1

        ResourceStrings.LookupString( //@"Int",
            30464
        ), // 2
        ResourceStrings.LookupString( //@"Range",
            30466
        ), // 3
        ResourceStrings.LookupString( //@"Choice",
            30468
        ), // 4

        ResourceStrings.LookupString( //@"Bool",
            30552
        ), // 5

        ResourceStrings.LookupString( //@"Color",
            30584
        ), // 6
    };

    /// <summary>
    /// Each access goes through ProjectSession to the current asset, so after the asset changes
    /// this property returns the new asset's dictionary. A reference a caller saved earlier still
    /// points at the old asset's dictionary.
    /// </summary>
    internal static Dictionary<string, Variable> Variables =>
        ProjectSession.project.CurrentAsset.Automation.Variables;

    internal static List<VarBinding> Bindings =>
        ProjectSession.project.CurrentAsset.Automation.Bindings;

    internal static Dictionary<string, string> Expressions =>
        ProjectSession.project.CurrentAsset.Automation.Expressions;

    /// <summary>
    /// Returns fallback unchanged when no formula is stored under key.
    /// </summary>
    internal static float EvaluateFloat(string key, float fallback)
    {
        // fallback also becomes the value put in place of the token. A stored formula that doubles
        // the token, given fallback 3, evaluates the text "(3)" doubled and gives 6.
        if (!Expressions.ContainsKey(key))
        {
            return fallback;
        }

        return EvaluateExpression(Expressions[key], fallback);
    }

    /// <summary>
    /// Any stored "$x" is replaced with value in invariant culture and in brackets, so 1.5 becomes
    /// "(1.5)" whatever the UI locale and a negative value stays whole in "$x^2". A failed or null
    /// result lands in the catch and falls back to value.
    /// </summary>
    internal static float EvaluateExpression(string expression, float value)
    {
        try
        {
            // A null expression throws NullReferenceException here. The catch handles it like any
            // other failure, so the method returns value.
            float? f = ExpressionEvaluator.TryCalculate(expression.Replace(
                ResourceStrings.LookupString( //"$x",
                    24606
                ),
                "(" + value.ToString(CultureInfo.InvariantCulture) + ")"
            ));
            // Casting a null float? throws InvalidOperationException, which the catch below turns
            // into a return of value.
            return (float)f;
        }
        catch (Exception ex)
        {
            // The error is reported through ExceptionFormatter instead of being rethrown, and
            // control falls through to return the input unchanged.
            ExceptionFormatter.Format(ex, ResourceStrings.LookupString( //$"Error occured while computing: {ex.Message}", 
                25227
            ));
        }

        return value;
    }

    internal static void RemoveBindingsForNode(int nodeId)
    {
        // Removes every binding of the node, whatever variable it uses, then notifies list listeners
        // without a variable.
        Bindings.RemoveAll(x => x.Node == nodeId);
        RaiseVariableListChanged();
    }

    internal static string SerializeVariables()
    {
        // An empty store gives an empty string, without any prefix or suffix text.
        if (!Variables.Any())
        {
            return string.Empty;
        }

        StringBuilder sb = new();
        foreach (KeyValuePair<string, Variable> kv in Variables)
        {
            // Each entry is a prefix, the key, a separator, the sanitized value text and a suffix,
            // all taken from resource strings. Only the value is sanitized, not the key. Entries
            // come out in dictionary enumeration order, and a variable whose Value is null throws
            // NullReferenceException.
            _ = sb.Append(
                $"{ResourceStrings.LookupString(25391)}{kv.Key}{ResourceStrings.LookupString(26237)}{StringExtensions.Sanitize(kv.Value.Value.ToString())}{ResourceStrings.LookupString(26231)}"
            );
        }

        return sb.ToString();
    }

    /// <summary>
    /// Throws KeyNotFoundException when name is not defined.
    /// </summary>
    internal static void SetVariableValue(string name, string value)
    {
        // The undo entry is added first, so it is recorded even when the name lookup below throws.
        UndoManager.Add(UndoManager.GraphModified(
            ResourceStrings.LookupString( //Variable Value: 
                29463
            ) + name + ResourceStrings.LookupString( //  ->
                29496
            ) + value
        ));
        Variables[name].Value = value;
        // The raw string is stored, RecastToType is called on it, and only then are listeners
        // notified, so they see the variable after the recast.
        Variables[name].RecastToType();
        NotifyVariableUpdated(Variables[name]);
    }

    /// <summary>
    /// Adds or replaces under key name. When silent is true, no VariableUpdated event is raised.
    /// </summary>
    internal static void SetVariable(string name, Variable var, bool silent = false)
    {
        // The existing entry is replaced under the same key. var.Name is not checked against name,
        // so the two can differ.
        if (Variables.ContainsKey(name))
        {
            Variables[name] = var;
        }
        else
        {
            Variables.Add(name, var);
        }

        if (!silent)
        {
            NotifyVariableUpdated(Variables[name]);
        }
    }

    internal static Dictionary<string, string> ParseJsonProperties(string json)
    {
        // The result stays empty when the JSON is malformed or its root is not an object.
        // JObject.Parse reads the whole text before any property is added, so there is never a
        // partial result.
        Dictionary<string, string> dict = new();
        try
        {
            foreach (JProperty x in JObject.Parse(json).Properties())
            {
                // Values are kept as their JSON text from ToString. A string value appears without
                // quotes, and a nested object appears as its JSON.
                dict.Add(x.Name, x.Value.ToString());
            }
        }
        catch (JsonReaderException ex)
        {
            Log.Error(ResourceStrings.LookupString( //"Invalid Gaea Automation File: "
                    29856
                )
                + ex.Message);
        }

        return dict;
    }

    internal static Dictionary<string, string> ReadKeyValueFile(string path)
    {
        // The file is read outside the try, so I/O errors go straight to the caller.
        string[] read = File.ReadAllLines(path);

        Dictionary<string, string> dict = new();
        try
        {
            foreach (string x in read)
            {
                // Each line is split on a character taken from ResourceArrays. Text after a second
                // separator is dropped. A line without the separator throws
                // IndexOutOfRangeException, and a repeated key throws ArgumentException. Neither
                // is caught here.
                string[] parts = x.Split(
                    (char)ResourceArrays.GetInt32(39), StringSplitOptions.None
                );
                dict.Add(parts[0], parts[1]);
            }
        }
        catch (JsonReaderException ex)
        {
            Log.Error(ResourceStrings.LookupString( //"Invalid Gaea Automation File: "
                    30141
                )
                + ex.Message);
        }

        return dict;
    }

    /// <summary>
    /// Builds a variable from a node parameter's attribute bounds. value is the current value; when
    /// null, the attribute default is used.
    /// </summary>
    internal static Variable CreateVariableFromProperty(string name, PropertyInfo property, object value = null)
    {
        // When the parameter attribute is missing, att is null, and the int, float, bool and enum
        // branches throw NullReferenceException when they read it.
        ParameterAttribute att = property.GetCustomAttribute<ParameterAttribute>();

        Variable v = new()
        {
            Name = name
        };
        if (property.PropertyType == typeof(int))
        {
            v.Type = VarType.Int;
            v.Min = Convert.ToInt32(att.Min);
            v.Max = Convert.ToInt32(att.Max);
            v.Value = value == null ? Convert.ToInt32(att.Default) : Convert.ToInt32(value);
        }
        else if (property.PropertyType == typeof(float))
        {
            v.Type = VarType.Float;
            v.Min = Convert.ToSingle(att.Min);
            v.Max = Convert.ToSingle(att.Max);
            v.Value = value == null ? Convert.ToSingle(att.Default) : Convert.ToSingle(value);
        }
        else if (property.PropertyType == typeof(Float2))
        {
            v.Type = VarType.Range;
            v.Min = Convert.ToSingle(att.Min);
            v.Max = Convert.ToSingle(att.Max);
            // With no current value, a range spans its whole bounds: Min 0 and Max 1 give
            // Float2(0, 1). A value that is given must unbox as Float2.
            v.Value = value == null ? new Float2((float)v.Min, (float)v.Max) : (Float2)value;
        }
        else if (property.PropertyType == typeof(bool))
        {
            v.Type = VarType.Bool;
            // Convert.ChangeType lets text such as "true" or a bool value become a bool. Bool
            // variables get no Min or Max.
            v.Value = value == null ? Convert.ChangeType(att.Default, property.PropertyType) : Convert.ChangeType(value, property.PropertyType);
        }
        else if (property.PropertyType == typeof(string))
        {
            v.Type = VarType.Undefined;
            v.Value = value;
        }
        else if (property.PropertyType == typeof(Enum) || property.PropertyType.BaseType == typeof(Enum))
        {
            // An enum is stored as its underlying number, and its names come from Enum.GetNames.
            // For enum {A=0, B=1}, the value B gives 1 and the names list is ["A", "B"]. The
            // number matches a list position only when the values run 0, 1, 2 in order.
            v.Value = value == null ? Convert.ToInt32(att.Default) : Convert.ToInt32(value);
            v.Type = VarType.Choice;
            v.ExtraData = Enum.GetNames(property.PropertyType).ToList<string>();
        }
        else if (property.PropertyType == typeof(Color))
        {
            // Colors take the property's own name, not the given name.
            v.Name = property.Name;
            v.Type = VarType.Color;
            v.Value = value;
        }
        else
        {
            v.Type = VarType.Undefined;
        }

        // Order is the current count, so a new variable sorts after the existing ones: with three
        // variables stored it gets 3.
        v.Order = Variables.Count;

        return v;
    }

    internal static Type GetClrType(Variable var)
    {
        // Choice maps to the base Enum type, not the concrete enum. Any type not listed here falls
        // back to string.
        return var.Type == VarType.Undefined
            ? typeof(string)
            : var.Type == VarType.Float
                ? typeof(float)
                : var.Type == VarType.Int
                    ? typeof(int)
                    : var.Type == VarType.Range
                        ? typeof(Float2)
                        : var.Type == VarType.Choice
                            ? typeof(Enum)
                            : var.Type == VarType.Color
                                ? typeof(Color)
                                : var.Type == VarType.Bool
                                    ? typeof(bool)
                                    : var.Type == VarType.Decoration
                                        ? typeof(VarUIDecoration)
                                        : typeof(string);
    }

    public delegate void VariableUpdatedHandler(Variable v);
    public static event VariableUpdatedHandler VariableUpdated;

    public static void NotifyVariableUpdated(Variable v)
    {
        VariableUpdated?.Invoke(v);
    }

    public delegate void VariableListChangedHandler(Variable v);
    public static event VariableListChangedHandler VariableListChanged;

    /// <summary>
    /// Callers that drop or reorder entries pass no variable, so handlers must accept null.
    /// </summary>
    internal static void RaiseVariableListChanged(Variable v = null)
    {
        VariableListChanged?.Invoke(v);
    }

    /// <summary>
    /// skipUndo skips the undo entry. Bindings to name are dropped together with the variable, so none is
    /// left pointing at a missing name.
    /// </summary>
    internal static void RemoveVariable(string name, bool skipUndo = false)
    {
        if (!skipUndo)
        {
            string message = "";
            // In this path an unknown name throws KeyNotFoundException. With skipUndo set, this
            // lookup is skipped, and removing an unknown name does nothing.
            Variable? variable = Variables[name];
            if (variable != null)
            {
                if (variable.Type == VarType.Decoration)
                {
                    if (variable.Value is VarUIDecoration vuid)
                    {
                        // A decoration whose value is neither Header nor Spacer leaves the message
                        // empty, so the undo text is only the suffix.
                        message = vuid switch
                        {
                            VarUIDecoration.Header => ResourceStrings.LookupString( //"Header "
                                30033
                            ),

                            VarUIDecoration.Spacer => ResourceStrings.LookupString( //"Spacer "
                                30411
                            ),

                            VarUIDecoration.None => message,
                            _ => message
                        };
                    }
                }
                else
                {
                    message = ResourceStrings.LookupString( //"Variable " 
                        30454
                    ) + name;
                }
            }

            UndoManager.Add(UndoManager.GraphModified(message + ResourceStrings.LookupString( //" Removed"
                30208
            )));
        }

        Variables.Remove(name);
        Bindings.RemoveAll(x => x.Variable == name);
        // Listeners are told only after both the variable and its bindings are gone.
        RaiseVariableListChanged();
    }

    internal static void RenameVariable(string oldName, string newName)
    {
        UndoManager.Add(UndoManager.GraphModified(
            ResourceStrings.LookupString( //"Variable Rename: " 
                30627
            ) + oldName + ResourceStrings.LookupString( //" to " 
                30656
            ) + newName
        ));
        // Throws KeyNotFoundException when oldName is not defined, and only after the undo entry above
        // was added.
        Variable var = Variables[oldName];
        var.Name = newName;
        _ = Variables.Remove(oldName);
        // Whether this re-add raises VariableUpdated depends on a value read from ResourceArrays.
        // If newName already exists, its variable is replaced.
        SetVariable(newName, var, ResourceArrays.GetInt32(0) != 0);
        // Bindings are changed in place, so they keep their position in the list.
        Bindings.ForEach(x =>
        {
            if (x.Variable == oldName)
            {
                x.Variable = newName;
            }
        });
        RaiseVariableListChanged(var);
    }
}
