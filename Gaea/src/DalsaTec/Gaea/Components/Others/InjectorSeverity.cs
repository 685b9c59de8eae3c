/*
 * Three severity levels, valued 0 to 2 from Informational up to KnownConflict.
 */
namespace DalsaTec.Gaea.Components.Others;

internal enum InjectorSeverity
{
    Informational,
    PotentialConflict,
    KnownConflict
}
