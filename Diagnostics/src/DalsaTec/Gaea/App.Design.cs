/*
 * Shared application constants: identifiers, a minimum driver version, id bounds, the project file
 * extension and date-time formats.
 */
namespace DalsaTec.Gaea;
public static class AppConstants {
    public const string Company = "DalsaTec";
    public const string Application = "Gaea";
    public const string VersionFolder = "3.0";
    public const string MinNVidiaVersion = "551.61";
    public const int MinId = 100;
    public const string PortIn = "In";
    public const string Extension = ".terrain";
    public static int MaxId = 999;
    public static class Formats {
        /// <summary>
        /// Hyphens in the time part keep the formatted text usable in file names.
        /// </summary>
        public const string FileTime = "yyyy-MM-dd_HH-mm-ss";
        public const string Date = "yyyy-MM-dd";
        public const string Time = "HH-mm-ss";
    }
}
