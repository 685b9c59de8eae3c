// Stand-in for Jace's engine options; every mode gives the same results here (expressions are interpreted).
using Jace.Execution;

namespace Jace;

public class JaceOptions
{
    public ExecutionMode ExecutionMode { get; set; } = ExecutionMode.Compiled;
    public bool OptimizerEnabled { get; set; } = true;
    public bool CacheEnabled { get; set; } = true;
}
