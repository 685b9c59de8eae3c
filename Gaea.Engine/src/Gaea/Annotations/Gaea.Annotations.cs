/*
 * Enumerations that name assertion conditions, collection access kinds and implicit-use kinds and
 * targets. The last three are flag sets whose members combine bitwise.
 */
namespace Gaea.Annotations
{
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
        /// 6 is ModifyExistingContent (2) OR'd with bit 4, which no member names. It includes the
        /// modify bit but not Read.
        /// </summary>
        UpdatedContent = 6,
    }

    [System.Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Access | Assign | InstantiatedWithFixedConstructorSignature gives 1 | 2 | 4 = 7, which
        /// leaves out InstantiatedNoFixedConstructorSignature (8).
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [System.Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default and Itself share the value 1, so ToString on that value may print either name.
        /// </summary>
        Default = 1,
        Itself = 1,
        Members = 2,
        /// <summary>
        /// Itself | Members gives 1 | 2 = 3.
        /// </summary>
        WithMembers = Itself | Members
    }
}
