/*
 * Sealed class with two static readonly fields of its own type; neither is assigned, so both stay
 * null.
 */
namespace Sentinels {
    
    
    internal sealed class Sentinel18 {
        
        protected internal static readonly Sentinel18 Instance;

        internal static readonly Sentinel18 Secondary;
    }
}
