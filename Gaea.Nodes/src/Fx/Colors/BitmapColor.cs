/*
 * Color source that only stores a Source string; Build is inherited from ColorSource.
 */
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Nodes.Fx.Colors;

public class BitmapColor : ColorSource
{
    string _source;

    public string Source
    {
        get => _source;
        set => _source = value;
    }
}
