/*
 * Defines combinable bit flags, each nonzero member using its own bit.
 */
using System;

namespace DalsaTec.Gaea;

[Flags]
public enum MacroParityCheckResult
{
    /// <summary>
    /// Zero sets no bit, so HasFlag(Same) is always true.
    /// </summary>
    Same = 0,
    VersionMismatch = 1,
    VersionOlder = 2,
    VersionNewer = 4,
    Missing = 8,
    MinimumGaeaVersion = 16,
}
