namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Standard exit codes.
/// </summary>
public static class ExitCodes
{
	/// <summary>
	/// Indicates 'normal' execution of the app.
	/// </summary>
	public static int AppNormal = 0;
	/// <summary>
	/// Indicates a non-crash error caused during execution of the app.
	/// </summary>
	public static int AppError = 8;
	/// <summary>
	/// Indicates that a crash occured, but was recovered.
	/// </summary>
	public static int AppCrashRecovery = 9;
	/// <summary>
	/// Indicates that a crash occured, and could not be recovered.
	/// </summary>
	public static int AppCrashNoRecovery = 10;
	/// <summary>
	/// Indicates that the app was closed programmatically.
	/// </summary>
	public static int AppProgrammatic = 11;

	/// <summary>
	/// Indicates 'normal' execution of the Swarm.
	/// </summary>
	public static int SwarmNormal = 0;
	/// <summary>
	/// Indicates a non-crash error caused during execution of the Swarm.
	/// </summary>
	public static int SwarmError = 12;
	/// <summary>
	/// Indicates that a crash occurred during the execution of the Swarm.
	/// </summary>
	public static int SwarmCrash = 13;
	/// <summary>
	/// Indicates that the Swarm failed to build the script.
	/// </summary>
	public static int SwarmBuildFail = 14;
	/// <summary>
	/// Indicates that a node failure occured in the Swarm.
	/// </summary>
	public static int SwarmNodeFail = 15;
	/// <summary>
	/// Indicates that the Swarm could not write to the output directory.
	/// </summary>
	public static int SwarmWriteAccessFail = 16;
	/// <summary>
	/// Indicates that the Swarm was closed programmatically.
	/// </summary>
	public static int SwarmProgrammatic = 17;
}
