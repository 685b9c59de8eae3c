using System.Reflection;

namespace DalsaTec.Gaea.Engine.Utilities;

/// <summary>
/// A helper that aids with getting attributes in general.
/// </summary>
public static class AttributeHelper
{
    /// <summary>
    /// Gets an attribute of provided type from an object.
    /// </summary>
    /// <param name="obj">Target object.</param>
    /// <param name="attributeType">Attribute type to look for on the provided object.</param>
    /// <returns>Attribute or null.</returns>
    public static Attribute? GetAttribute(this object obj, Type attributeType)
    {
        // Matches the exact attribute type only: subclasses of it, and attributes inherited from
        // base types, are not found.
        return obj.GetType().GetCustomAttributes(false).FirstOrDefault(a => a.GetType() == attributeType) as Attribute;
    }
}
