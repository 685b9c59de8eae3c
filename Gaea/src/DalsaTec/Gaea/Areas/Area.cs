/*
 * Empty UserControl subclass with no members or behavior of its own.
 */
using System.Windows.Controls;

namespace DalsaTec.Gaea.Areas;

public class Area : UserControl
{
}
