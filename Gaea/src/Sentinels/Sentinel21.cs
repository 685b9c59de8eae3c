/*
 * Sealed class whose one static readonly field of its own type stays null.
 */
namespace Sentinels {
    
    
    internal sealed class Sentinel21 {
        
        protected internal static readonly Sentinel21 Instance;
    }
}
