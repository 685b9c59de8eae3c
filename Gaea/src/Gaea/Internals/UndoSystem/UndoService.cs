/*
 * Declares an undo service that holds no state and has only an empty constructor.
 */
namespace Gaea.Internals.UndoSystem
{
    public class UndoService
    {
        public UndoService()
        {
        }
    }
}
