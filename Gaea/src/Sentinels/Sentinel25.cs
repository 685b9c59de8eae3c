/*
 * Sealed class whose one static readonly field of its own type stays null.
 */
namespace Sentinels {
    
    
    internal sealed class Sentinel25 {
        internal static readonly Sentinel25 Instance;
    }
}
