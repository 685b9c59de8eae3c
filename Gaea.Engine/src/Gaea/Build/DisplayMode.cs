/*
 * Four display levels, numbered 0 to 3 from Silent to Verbose.
 */
namespace Gaea.Build
{
    public enum DisplayMode
    {
        Silent = 0,
        Automation = 1,
        Normal = 2,
        Verbose = 3,
    }
}
