/*
 * Undo modes: Enabled 0, Disabled 1 and BatchOperation 2.
 */
namespace DalsaTec.Gaea.Engine;

public enum UndoState
{
	Enabled,
	Disabled,
	BatchOperation
}
