/*
 * Returns the first attribute declared directly on an object's runtime type whose type matches
 * exactly, or null if there is none.
 */
using System;
using System.Linq;

namespace DalsaTec.Gaea.Engine.Utilities;
public static class AttributeHelper
{
    public static Attribute? GetAttribute(this object obj, Type attributeType)
    {
        return obj.GetType().GetCustomAttributes(inherit: false)
                  .FirstOrDefault(a => a.GetType() == attributeType) as Attribute;
    }
}
