/*
 * Floating licence kind, with None, Online and Local fixed at 0 to 2.
 */
using System;
namespace DalsaTec.Gaea
{
    public enum FloatingLicense : Int32
    {
        None = 0,
        Online = 1,
        Local = 2,
    }
}
