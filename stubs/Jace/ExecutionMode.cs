// Stand-in for Jace's execution mode choice.
namespace Jace.Execution;

public enum ExecutionMode
{
    Interpreted,
    Compiled
}
