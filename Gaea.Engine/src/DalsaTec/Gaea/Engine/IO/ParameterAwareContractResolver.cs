/*
 * Extends Json.NET contract creation so that properties carrying an attribute named
 * NodeParameterAttribute get their declared default as the property's DefaultValue. That default
 * is read from a real object: the node instance registered in PluginRegistry.Metadata when there
 * is one, otherwise a newly constructed object of the declaring type.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;
using Exception = System.Exception;

namespace DalsaTec.Gaea.Engine.IO;

public class ParameterAwareContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        if (member is PropertyInfo pi)
        {
            // The attribute is matched by type name alone, so any attribute class with that name
            // counts, whatever its namespace.
            if (!pi.GetCustomAttributes().Any(a => a.GetType().Name == "NodeParameterAttribute"))
                return property;
            object defValue = DefaultForType(pi);
            // A null result leaves Json.NET's own default in place.
            if (defValue != null)
                property.DefaultValue = defValue;
        }
        return property;
    }

    private static object DefaultForType(PropertyInfo pi)
    {
        if (pi.DeclaringType == null)
            return null;
        object o;
        try
        {
            // Nodes registered in PluginRegistry.Metadata read the default from their registered instance;
            // otherwise a new instance is created.
            if (typeof(Node).IsAssignableFrom(pi.DeclaringType) && PluginRegistry.Metadata.ContainsKey(pi.DeclaringType.Name))
            {
                o = PluginRegistry.Metadata[pi.DeclaringType.Name]?.Instance ??
                    Activator.CreateInstance(pi.DeclaringType);
                return pi.GetValue(o);
            }
            return pi.GetValue(Activator.CreateInstance(pi.DeclaringType));
        }
        catch (TargetException)
        {
            o = Activator.CreateInstance(pi.DeclaringType);
        }
        catch (Exception ex)
        {
            Log.Error(ex.ToString());
            return null;
        }
        return pi.GetValue(o);
    }
}
