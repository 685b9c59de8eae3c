/*
 * Bit flags naming accumulated terrain materials. Each member from Snow to Vegetation is one
 * distinct bit, so members combine with bitwise OR.
 */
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
        /// 0xe is 0x2 + 0x4 + 0x8, so (value &amp; AnyWater) != 0 matches Water, River or Shore.
        /// </summary>
        AnyWater = 0xe,
        // Members the nodes name
        WIP = 0x40,
        Island = 0x80,
        Host = 0x100,
        GeologyStratum = 0x200,
        White = 0x400,
        Surface = 0x800,
        Border = 0x1000,
        Positive = 0x2000,
        Ground = 0x4000,
        Liquid = 0x8000,
        Submaterial = 0x10000,
        Aggregate = 0x20000,
        Vegetation = 0x40000
    }
}
