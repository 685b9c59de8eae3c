/*
 * Parameter group kinds: Fixed is 0 and Collapsible 1, and the members from Start onward continue
 * counting from 2.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public enum GroupType
{
    Fixed,
    Collapsible,
    // Members the nodes name
    Start,
    Vertical,
    Header,
    Section,
    Caching,
    Normal,
    Advanced,
    Main,
    Default,
    Collapsed,
    Visibility,
    Begin,
    Group,
    Horizontal,
    Nested
}
