using System;

namespace Gaea.Engine.Properties;

/// <summary>
///     Indicates that parameter, field or property can be null.
/// </summary>
[AttributeUsage(
    AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
    AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event |
    AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.GenericParameter)]
public sealed class CanBeNullAttribute : Attribute
{
}
