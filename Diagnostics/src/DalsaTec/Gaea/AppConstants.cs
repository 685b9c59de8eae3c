/*
 * Shared constants for the company and application names, the version folder, an id range,
 * timestamp formats, a port name and a file extension; MaxId is the only member that can change at
 * runtime, because it is a static field, not a const.
 */
namespace DalsaTec.Gaea;

public static class AppConstants
{
    public const string Company = "DalsaTec";
    public const string Application = "Gaea";
    public const string VersionFolder = "3.0";
    public const string MinNVidiaVersion = "551.61";

    public const int MinId = 100;
    public static int MaxId = 999;

    public static class Formats
    {
        /// <summary>
        /// Dashes and an underscore are used instead of colons and spaces, so a stamp in this
        /// format can go into a file name.
        /// </summary>
        public const string FileTime = "yyyy-MM-dd_HH-mm-ss";
        public const string Date = "yyyy-MM-dd";
        public const string Time = "HH-mm-ss";
    }

    public const string PortIn = "In";
    public const string Extension = ".terrain";
}
