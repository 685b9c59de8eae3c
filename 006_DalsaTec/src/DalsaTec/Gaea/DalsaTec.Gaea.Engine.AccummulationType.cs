using System;
namespace DalsaTec.Gaea
{
    [Flags]
    public enum AccummulationType : Int32
    {
        Snow = 0x1,
        Water = 0x2,
        River = 0x4,
        Shore = 0x8,
        Debris = 0x10,
        Trees = 0x20,
        /// <summary>
        /// AnyWater 0xe equals Water | River | Shore; test it with HasFlag.
        /// </summary>
        AnyWater = 0xe,
    }
}
