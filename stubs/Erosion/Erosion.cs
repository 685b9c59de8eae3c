// Stand-in for the native C++ erosion core (not shipped): the wrappers only hold an Erosion* and call no member of it.
namespace DalsaTec;

public struct Erosion
{
}
