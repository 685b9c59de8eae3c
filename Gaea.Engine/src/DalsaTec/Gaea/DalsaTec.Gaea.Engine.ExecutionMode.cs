/*
 * Chooses between a faster and a safer execution mode, values 0 and 1.
 */
using System;

namespace DalsaTec.Gaea;

public enum ExecutionMode : Int32
{
    Faster = 0,
    Safer = 1,
}
