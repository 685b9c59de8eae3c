/*
 * Makes a named divider parameter with no value; mle sets the inherited MultiLine flag.
 */
using System;
using Gaea.Core.Parameters;

namespace Gaea.Engine.Core.Parameters
{
    [Serializable]
    public class PTitle : Parameter, ICloneable
    {
        public PTitle()
        {
            type = ParamaterType.Divider;
        }

        public PTitle(string n, bool mle = false)
        {
            name = n;
            type = ParamaterType.Divider;
            MultiLine = mle;
        }

        public object Clone() => MemberwiseClone();
    }
}
