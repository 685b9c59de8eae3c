/*
 * Serializable settings group that lists compute backend names; the list starts empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DalsaTec.Gaea.Engine;

[Serializable]
[Browsable(true)]
public class Compute
{
    public List<string> Backends { get; set; } = new List<string>();
}
