/*
 * Ways a load can proceed, with fixed values 0 to 3.
 */
using System;

namespace DalsaTec.Gaea;

public enum LoadingMechanism : Int32
{
    Normal = 0,
    ForceLowResolution = 1,
    SuspendEngine = 2,
    Import = 3,
}
