/*
 * Purge status, with Pending, Protected and Purged fixed at 0 to 2.
 */
using System;

namespace DalsaTec.Gaea;

public enum Purge : Int32
{
    Pending = 0,
    Protected = 1,
    Purged = 2,
}
