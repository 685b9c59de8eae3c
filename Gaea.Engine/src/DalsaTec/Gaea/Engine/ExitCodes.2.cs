/*
 * Process exit codes for the application and for swarm runs, read from ResourceArrays when the
 * type initializes. The fields are static but neither const nor readonly, so any code in the
 * process can reassign them.
 */
namespace DalsaTec.Gaea.Engine;

public static class ExitCodes
{
	public static int AppNormal = ResourceArrays.GetInt32(1);
	public static int AppError = ResourceArrays.GetInt32(7);
	public static int AppCrashRecovery = ResourceArrays.GetInt32(8);
	public static int AppCrashNoRecovery = ResourceArrays.GetInt32(9);
	public static int AppProgrammatic = ResourceArrays.GetInt32(10);

	/// <summary>
	/// Reads the same index as AppNormal, so a normal exit reports the same code in both groups.
	/// </summary>
	public static int SwarmNormal = ResourceArrays.GetInt32(1);
	public static int SwarmError = ResourceArrays.GetInt32(11);
	public static int SwarmCrash = ResourceArrays.GetInt32(12);
	public static int SwarmBuildFail = ResourceArrays.GetInt32(13);
	public static int SwarmNodeFail = ResourceArrays.GetInt32(14);
	public static int SwarmWriteAccessFail = ResourceArrays.GetInt32(15);
	public static int SwarmProgrammatic = ResourceArrays.GetInt32(16);
}
