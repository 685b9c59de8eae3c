/*
 * Announces the stages of a terrain build to subscribers through static events, and runs a fixed
 * sequence of those stages when started. Start, LoadFile, VerifyBuildDetails, BuildTerrain and End
 * each raise their events and then call the next step. One Start call therefore raises
 * SwarmStarted, FileLoading, FileLoaded, FileVerified, BuildDetailsVerified, BuildStarted,
 * BuildFinished and SwarmEnded in that order, on the caller's thread. The events are static, so
 * handlers attached once hear every Builder instance, and other code in the assembly raises them
 * through the internal On methods.
 */
namespace DalsaTec.Gaea.Engine.Swarm;

public class Builder
{
	/// <summary>
	/// Inside Builder this nested delegate hides System.EventHandler, so the name EventHandler here
	/// means a handler that takes no arguments.
	/// </summary>
	public delegate void EventHandler();
	public delegate void ExceptionEventHandler(Exception e);
	/// <summary>
	/// Node events carry the node, its BuildResult and an optional payload.
	/// </summary>
	public delegate void NodeEventHandler(Fx.Node node, BuildResult result, object data);
	
	/// <summary>
	/// Being static, a handler stays attached across all Builder instances until it is removed, and
	/// its target is kept alive while attached.
	/// </summary>
	public static event EventHandler? SwarmStarted;
	public static event EventHandler? SwarmEnded;
	
	public static event EventHandler? FileLoading;
	public static event EventHandler? FileLoaded;
	public static event EventHandler? FileFailed;
	public static event EventHandler? FileVerified;

	public static event EventHandler? BuildDetailsVerified;
	
	public static event EventHandler? BuildStarted;
	
	public static event NodeEventHandler? NodeStarted;
	public static event NodeEventHandler? NodeProgress;
	public static event NodeEventHandler? NodeExporting;
	public static event NodeEventHandler? NodeExported;
	public static event NodeEventHandler? NodeFinished;
	public static event NodeEventHandler? NodeFailed;
	
	public static event EventHandler? BuildProgress;
	public static event EventHandler? BuildFinished;
	public static event EventHandler? BuildFailed;
	public static event EventHandler? BuildInterrupted;
	public static event EventHandler? BuildInterruptRequested;

	public static event ExceptionEventHandler? NonFatalError;
	public static event ExceptionEventHandler? FatalError;

	/// <summary>
	/// Each step calls the next directly, so a handler that throws stops the chain, and later
	/// events, including SwarmEnded, are not raised.
	/// </summary>
	public void Start()
	{
		OnSwarmStarted();
		LoadFile();
	}

	/// <summary>
	/// Entering here skips SwarmStarted but still runs every later step through to End.
	/// </summary>
	public void LoadFile()
	{
		OnFileLoading();
		OnFileLoaded();
		OnFileVerified();
		VerifyBuildDetails();
	}

	public void VerifyBuildDetails()
	{
		OnBuildDetailsVerified();
		BuildTerrain();
	}

	/// <summary>
	/// BuildStarted and BuildFinished are raised back to back, with nothing raised between them on
	/// this path.
	/// </summary>
	public void BuildTerrain()
	{
		OnBuildStarted();
		OnBuildFinished();
		End();
	}

	public void End()
	{
		OnSwarmEnded();
	}
	
	internal static void OnSwarmStarted()
	{
		// The event is copied to a local first, so a handler removed on another thread between the
		// check and the call cannot make the call hit null. With no subscribers the method returns
		// without effect.
		EventHandler? handler = SwarmStarted;
		if (handler == null) return;
		handler();
	}

	internal static void OnSwarmEnded()
	{
		EventHandler? handler = SwarmEnded;
		if (handler == null) return;
		handler();
	}

	internal static void OnFileLoading()
	{
		EventHandler? handler = FileLoading;
		if (handler == null) return;
		handler();
	}

	internal static void OnFileLoaded()
	{
		EventHandler? handler = FileLoaded;
		if (handler == null) return;
		handler();
	}

	internal static void OnFileFailed()
	{
		EventHandler? handler = FileFailed;
		if (handler == null) return;
		handler();
	}

	internal static void OnFileVerified()
	{
		EventHandler? handler = FileVerified;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildDetailsVerified()
	{
		EventHandler? handler = BuildDetailsVerified;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildStarted()
	{
		EventHandler? handler = BuildStarted;
		if (handler == null) return;
		handler();
	}

	/// <summary>
	/// data defaults to null, so node handlers must accept a null payload.
	/// </summary>
	internal static void OnNodeStarted(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeStarted;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnNodeProgress(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeProgress;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnNodeExporting(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeExporting;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnNodeExported(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeExported;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnNodeFinished(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeFinished;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnNodeFailed(Fx.Node node, BuildResult result, object data = null)
	{
		NodeEventHandler? handler = NodeFailed;
		if (handler == null) return;
		handler(node, result, data);
	}

	internal static void OnBuildProgress()
	{
		EventHandler? handler = BuildProgress;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildFinished()
	{
		EventHandler? handler = BuildFinished;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildFailed()
	{
		EventHandler? handler = BuildFailed;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildInterrupted()
	{
		EventHandler? handler = BuildInterrupted;
		if (handler == null) return;
		handler();
	}

	internal static void OnBuildInterruptRequested()
	{
		EventHandler? handler = BuildInterruptRequested;
		if (handler == null) return;
		handler();
	}

	/// <summary>
	/// The exception is handed to handlers, not thrown, so with no subscribers nothing further
	/// happens with it.
	/// </summary>
	internal static void OnNonFatalError(Exception e)
	{
		ExceptionEventHandler? handler = NonFatalError;
		if (handler == null) return;
		handler(e);
	}

	internal static void OnFatalError(Exception e)
	{
		ExceptionEventHandler? handler = FatalError;
		if (handler == null) return;
		handler(e);
	}
}
