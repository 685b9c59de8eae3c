/*
 * Groups string constants for command and notification names so callers share one spelling; each
 * value equals its own field name.
 */
namespace Gaea.Server
{
    public class CommConstants
    {
        /// <summary>
        /// Renaming a field does not change its string value, so the name and value can drift
        /// apart; compare against the constant, not a literal.
        /// </summary>
        public const string
		Ping = "Ping",
		GetMap = "GetMap",
		SetMap = "SetMap",
		SetResolution = "SetResolution",
		Startup = "Startup",
		StartProcess = "StartProcess",
		SetParameters = "SetParameters",
		SetParametersJSON = "SetParametersJSON",
		ReadMaps = "ReadMaps",
		NotifyCompleted = "NotifyCompleted",
		NotifyError = "NotifyError",
		Finished = "Finished",
		Shutdown = "Shutdown",
		MapsReceived = "MapsReceived",
		TestData = "TestData",
		SetRange = "SetRange";
    }
}
