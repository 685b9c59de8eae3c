/*
 * Two output choices, Overwrite (0) and Increment (1).
 */
using System;

namespace DalsaTec.Gaea;

public enum OverwriteMode : Int32
{
    Overwrite = 0,
    Increment = 1,
}
