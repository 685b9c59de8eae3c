/*
 * Sealed class whose one static readonly field of its own type stays null.
 */
namespace Sentinels {
    
    
    internal sealed class Sentinel30 {
        
        internal static readonly Sentinel30 Instance;
    }
}
