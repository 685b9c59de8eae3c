/*
 * Camera preset holding two Float3 values, Orbit and Settings, both default until assigned.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public class CameraPreset
{
	private Float3 fnf;

	private Float3 fng;

	public Float3 Orbit
	{
		get
		{
			return fnf;
		}
		set
		{
			fnf = value;
		}
	}

	public Float3 Settings
	{
		get
		{
			return fng;
		}
		set
		{
			fng = value;
		}
	}
}
