/*
 * The same four enumerations with the same member values, in a second namespace. They are distinct
 * types, so converting between the two sets needs a cast.
 */
namespace Gaea.Engine.Properties;

public enum AssertionConditionType
{
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
}

[System.Flags]
public enum CollectionAccessType
{
    None = 0, 
    Read = 1, 
    ModifyExistingContent = 2, 
    /// <summary>
    /// ModifyExistingContent (2) plus the unnamed bit 4.
    /// </summary>
    UpdatedContent = 6
}

[System.Flags]
public enum ImplicitUseKindFlags
{
    /// <summary>
    /// Evaluates to 7; the value 8 stays out.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature, 
    Access = 1, 
    Assign = 2, 
    InstantiatedWithFixedConstructorSignature = 4, 
    InstantiatedNoFixedConstructorSignature = 8
}

[System.Flags]
public enum ImplicitUseTargetFlags
{
    Default = 1, 
    Itself = 1, 
    Members = 2, 
    WithMembers = Itself | Members
}
