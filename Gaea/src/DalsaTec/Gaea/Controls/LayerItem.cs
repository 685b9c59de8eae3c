/*
 * A layer entry: display name, visibility flag (on by default) and an untyped payload.
 */
namespace DalsaTec.Gaea.Controls
{
    public sealed class LayerItem
    {
        public string Name { get; set; }
        public bool IsVisible { get; set; } = true;
        public object Data { get; set; }

        public override string ToString() => Name;
    }
}
