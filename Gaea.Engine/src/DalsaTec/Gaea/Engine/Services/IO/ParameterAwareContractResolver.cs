/*
 * Builds Json.NET property contracts in which properties carrying an attribute named
 * ParameterIgnoreIfDefaultValueAttribute get their DefaultValue from a live instance of the
 * declaring type. For Node subtypes listed in PluginRegistry.Metadata under their type name, the
 * registry instance is read; otherwise Activator creates a fresh one.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using DalsaTec.Gaea.Engine.Fx;
using Serilog;

namespace DalsaTec.Gaea.Engine.Services.IO;

public class ParameterAwareContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var prop = base.CreateProperty(member, memberSerialization);
        
        // Check for ParameterIgnoreIfDefaultValueAttribute
        if (member is PropertyInfo propertyInfo)
        {
            var attributes = propertyInfo.GetCustomAttributes();
            // Matches by simple type name only, so an attribute with that name from any namespace
            // counts.
            var ignoreIfDefaultAttribute = attributes.Any(a => a.GetType().Name == "ParameterIgnoreIfDefaultValueAttribute");
            
            if (ignoreIfDefaultAttribute)
            {
                // Get the default value from the instance
                var defaultValue = GetDefaultValueForProperty(propertyInfo);
                
                // A null result leaves the base contract's DefaultValue unchanged.
                if (defaultValue != null)
                {
                    prop.DefaultValue = defaultValue;
                }
            }
        }
        
        return prop;
    }
    
    private static object GetDefaultValueForProperty(PropertyInfo property)
    {
        if (property.DeclaringType == null)
        {
            return null;
        }

        try
        {
            if (typeof(Node).IsAssignableFrom(property.DeclaringType))
            {
                if (PluginRegistry.Metadata.ContainsKey(property.DeclaringType.Name))
                {
                    var metadata = PluginRegistry.Metadata[property.DeclaringType.Name];
                    // Falls back to a new instance when the entry or its Instance is null.
                    var instance = metadata?.Instance ?? Activator.CreateInstance(property.DeclaringType);
                    return property.GetValue(instance);
                }
            }

            return property.GetValue(Activator.CreateInstance(property.DeclaringType));
        }
        catch (TargetException)
        {
            // An exception thrown here is not caught by the handler below and leaves
            // CreateProperty.
            return property.GetValue(Activator.CreateInstance(property.DeclaringType));
        }
        catch (Exception ex)
        {
            // Returning null lets contract creation continue without a default.
            Log.Error(StringExtensions.Sanitize(ex.ToString()));
            return null;
        }
    }
}
