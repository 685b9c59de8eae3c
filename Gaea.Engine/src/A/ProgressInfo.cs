/*
 * Carries the state of one task's progress: an id string, text, a progress value, an indeterminate
 * flag and a viewport-update flag. Each property reads and writes through its own C delegate. The
 * double constructor hands its value to PVT.S, and the empty one leaves every field at its
 * default.
 */
namespace A;

public class ProgressInfo
{
	private string guid;

	private string text;

	private double progress;

	private bool isIndeterminate;

	private bool updateViewport;

	public ProgressInfo(double progress)
	{
		PVT.S(this, progress);
	}

	public ProgressInfo()
	{
	}

	public string Guid
	{
		get
		{
			return NSV.C.Invoke(this);
		}
		set
		{
			BSV.C.Invoke(this, value);
		}
	}

	public string Text
	{
		get
		{
			return WSV.C.Invoke(this);
		}
		set
		{
			LSV.C.Invoke(this, value);
		}
	}

	public double Progress
	{
		get
		{
			return JSV.C.Invoke(this);
		}
		set
		{
			REV.C.Invoke(this, value);
		}
	}

	public bool IsIndeterminate
	{
		get
		{
			return CEV.C.Invoke(this);
		}
		set
		{
			SEV.C.Invoke(this, value);
		}
	}

	public bool UpdateViewport
	{
		get
		{
			return EEV.C.Invoke(this);
		}
		set
		{
			AEV.C.Invoke(this, value);
		}
	}
}
