using System.Collections.ObjectModel;

namespace DalsaTec.Gaea.SyntaxBox;

/// <summary>
/// The syntax drivers an AggregateSyntaxDriver combines.
/// </summary>
public class SyntaxDriverCollection : Collection<ISyntaxDriver>
{
}
