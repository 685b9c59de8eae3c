namespace DalsaTec.Gaea.Engine;

/// <summary>
/// Global routing target for formatted log lines (see <see cref="LogTextTargetSink"/>).
/// </summary>
public static class LogTextTargetHub
{
	private static readonly System.Threading.Lock Gate = new();
	private static ILogTextTarget? _target;

	/// <summary>Current sink target; <c>null</c> drops rendered lines.</summary>
	public static ILogTextTarget? Target
	{
		// The lock makes reads and writes of the target consistent across logging threads.
		get { using (Gate.EnterScope()) { return _target; } }
		set { using (Gate.EnterScope()) { _target = value; } }
	}

	internal static void WriteToTarget(string text)
	{
		ILogTextTarget? t;
		// The target is copied inside the lock and written outside it, so a slow or reentrant
		// Write never holds the gate and cannot deadlock with Target setters.
		using (Gate.EnterScope())
			t = _target;
		t?.Write(text);
	}

	/// <summary>Clears <see cref="Target"/> only if it is still the same instance (use from UI teardown).</summary>
	public static void Clear(ILogTextTarget target)
	{
		ArgumentNullException.ThrowIfNull(target);
		using (Gate.EnterScope())
		{
			// A reference check stops a disposing UI from clearing a newer target that replaced
			// it.
			if (ReferenceEquals(_target, target))
				_target = null;
		}
	}
}
