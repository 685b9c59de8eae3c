/*
 * Brush name fields with no initializers, so each reads null until some code assigns it.
 */
namespace Gaea.Services.Unity
{
    public static class BrushConstants
    {
        public static string Standard;
        public static string Heavy;
        public static string Wide;
        public static string RocksSmall;
        public static string RocksLarge;
        public static string Sedimentary;
    }
}
