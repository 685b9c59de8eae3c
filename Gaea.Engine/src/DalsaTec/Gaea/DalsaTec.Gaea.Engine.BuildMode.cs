/*
 * Build modes; after Swarm the values count up, so Direct is 2.
 */
using System;

namespace DalsaTec.Gaea
{
    public enum BuildMode : Int32
    {
        UI = 0,
        Swarm = 1,
        Direct,
        Production,
        Serial,
        Preview,
        Build,
    }
}
