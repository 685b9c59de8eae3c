/*
 * Serializable two-value edge setting: Edge is 0 and so the default, Mirror is 1.
 */
namespace DalsaTec.Gaea.Engine;

[Serializable]
public enum EdgeBehaviour
{
    Edge,
    Mirror
}
