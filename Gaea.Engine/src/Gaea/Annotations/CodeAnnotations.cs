using System;

namespace Gaea.Annotations
{
    /// <summary>
    /// Marks an element whose value may be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.GenericParameter)]
    public sealed class CanBeNullAttribute : Attribute
    {
        /// <summary>
        /// These marker attributes hold no state, and nothing here checks values at run time.
        /// </summary>
        public CanBeNullAttribute()
        {
        }
    }

    /// <summary>
    /// Marks an element whose value is never null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.GenericParameter)]
    public sealed class NotNullAttribute : Attribute
    {
        public NotNullAttribute()
        {
        }
    }

    /// <summary>
    /// Marks a collection whose items are never null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
    public sealed class ItemNotNullAttribute : Attribute
    {
        public ItemNotNullAttribute()
        {
        }
    }

    /// <summary>
    /// Marks a collection whose items may be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Delegate)]
    public sealed class ItemCanBeNullAttribute : Attribute
    {
        public ItemCanBeNullAttribute()
        {
        }
    }

    /// <summary>
    /// Names the provider of allowed values for an element.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
    public sealed class ValueProviderAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one element carry several providers, each with its own name, set once
        /// here and fixed by readonly.
        /// </summary>
        private readonly string name;

        /// <summary>
        /// [NotNull] on the parameter is not enforced, so a null argument is stored as given.
        /// </summary>
        public ValueProviderAttribute([NotNull] string name)
        {
            this.name = name;
        }

        [NotNull]
        public string Name
        {
            get
            {
                // Name comes from the delegate, given this instance, rather than being read from
                // the field here.
                return A.ILM.C.Invoke(this);
            }
        }
    }
}
