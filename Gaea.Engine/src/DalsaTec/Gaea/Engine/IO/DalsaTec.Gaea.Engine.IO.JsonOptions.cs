using System;

namespace DalsaTec.Gaea.Engine.IO
{
    public enum JsonOptions : Int32
    {
        /// <summary>
        /// a normal file
        /// </summary>
        NormalFile = 0,
        /// <summary>
        /// a file that simply exports the settings of the engine, to be used inside containers
        /// </summary>
        OptionsFile = 1,
    }
}
