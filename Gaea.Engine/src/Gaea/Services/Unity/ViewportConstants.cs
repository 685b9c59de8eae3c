/*
 * Command names for messages exchanged with a viewport. They are grouped as handshake, array
 * requests, exit, resizing, toggles, setters, progress, camera, menu and file commands, vector
 * handling and a few single commands. Every value is a string equal to its field name, except
 * Delimiter. The fields are static but neither const nor readonly, so a switch can't use them as
 * case labels, and matching them takes if/else or a lookup table.
 */
namespace Gaea.Services.Unity
{
    public static class ViewportConstants
    {
        /// <summary>
        /// The challenge and response names form a pair; each is its own distinct string.
        /// </summary>
        public static string InitializeViewportChallenge = "InitializeViewportChallenge";
        public static string InitializeViewportResponse = "InitializeViewportResponse";

        /// <summary>
        /// Three request names, one each for the shared, color and mask arrays.
        /// </summary>
        public static string GetSharedArray = "GetSharedArray";
        public static string GetColorArray = "GetColorArray";
        public static string GetMaskArray = "GetMaskArray";

        public static string CleanExit = "CleanExit";

        public static string ResizeTerrain = "ResizeTerrain";
        public static string ResizeCanvas = "ResizeCanvas";

        public static string ToggleWater = "ToggleWater";
        public static string ToggleFog = "ToggleFog";
        public static string ToggleSkybox = "ToggleSkybox";
        public static string ToggleContours = "ToggleContours";
        public static string ToggleCamera = "ToggleCamera";

        /// <summary>
        /// These two toggles sit apart from the display toggles above but follow the same naming
        /// pattern.
        /// </summary>
        public static string ToggleBusy = "ToggleBusy";
        public static string ToggleErosionStudio = "ToggleErosionStudio";

        public static string SetUIColors = "SetUIColors";
        public static string SetContours = "SetContours";

        public static string SetWaterLevel = "SetWaterLevel";

        public static string SetSunPosition = "SetSunPosition";
        public static string SetSunBrightness = "SetSunBrightness";
        public static string SetTerrainHeight = "SetTerrainHeight";
        public static string SetAmbientBrightness = "SetAmbientBrightness";

        public static string SetDeepSky = "SetDeepSky";

        public static string SetMaterial = "SetMaterial";

        public static string SetOptimization = "SetOptimization";
        public static string SetQuality = "SetQuality";

        /// <summary>
        /// Progress uses three names: one value, one total and one text.
        /// </summary>
        public static string SetProgress = "SetProgress";
        public static string SetTotalProgress = "SetTotalProgress";
        public static string SetProgressText = "SetProgressText";
        public static string SetBrush = "SetBrush";
        public static string SetInput = "SetInput";
        public static string SetEngine = "SetEngine";
      

        /// <summary>
        /// Set and Get names for the camera, the only pair here split by direction.
        /// </summary>
        public static string SetCamera = "SetCamera";
        public static string GetCamera = "GetCamera";

        public static string ToggleDecorations = "ToggleDecorations";
        public static string TogglePrecision = "TogglePrecision";
        public static string ToggleTiling = "ToggleTiling";
        public static string Log = "Log";
        /// <summary>
        /// A single bullet character rather than a command name. No other value in the class
        /// contains it.
        /// </summary>
        public static string Delimiter = "•";

        /// <summary>
        /// The Cmd prefix marks menu, file, resolution, viewport-option and terrain-hit commands as
        /// a separate group.
        /// </summary>
        public static string CmdMenuOpen = "CmdMenuOpen";
        public static string CmdFileNew = "CmdFileNew";
        public static string CmdFileOpen = "CmdFileOpen";
        public static string CmdFileSave = "CmdFileSave";
        public static string CmdFileSaveAs = "CmdFileSaveAs";
        public static string CmdFileSaveIncremental = "CmdFileSaveIncremental";
        public static string CmdFileSetName = "CmdFileSetName";
        public static string CmdResolution = "CmdResolution";
        public static string CmdViewportOptions = "CmdViewportOptions";
        public static string CmdTerrainHit = "CmdTerrainHit";


        /// <summary>
        /// Four vector names for toggling, grabbing, loading and saving.
        /// </summary>
        public static string ToggleVector = "ToggleVector";
        public static string GrabVector = "GrabVector";
        public static string LoadVector = "LoadVector";
        public static string SaveVector = "SaveVector";


        public static string SendKeys = "SendKeys";

        public static string Screenshot = "Screenshot";

        public static string SkyColor = "SkyColor";

        public static string Animate = "Animate";
    }
}
