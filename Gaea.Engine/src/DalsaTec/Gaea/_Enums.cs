/*
 * Undo modes Enabled, Disabled and BatchOperation, fixed at 0 to 2.
 */
using System;

namespace DalsaTec.Gaea
{
    public enum UndoState : Int32
    {
        Enabled = 0,
        Disabled = 1,
        BatchOperation = 2,
    }
}
