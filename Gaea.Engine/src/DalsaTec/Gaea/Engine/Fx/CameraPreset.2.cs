/*
 * Holds a camera as two Float3 values, orbit and settings, behind plain pass-through properties.
 */
namespace DalsaTec.Gaea.Engine.Fx;

public class CameraPreset
{
	private Float3 _orbit;

	private Float3 _settings;

	public Float3 Orbit
	{
		get => _orbit;
		set => _orbit = value;
	}

	public Float3 Settings
	{
		get => _settings;
		set => _settings = value;
	}
}
