/*
 * Viewport settings: reference objects, camera, render settings, overlay opacity, overlay image
 * index and custom overlay file path. The DefaultValue attributes declare the same defaults as the
 * field initialisers, for serializers that honour them. After deserialization, a missing camera or
 * render settings object is replaced with a new one.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace DalsaTec.Gaea.Engine.Fx;

public class Viewport
{
	private List<ViewportReferenceObject> _referenceObjects = new List<ViewportReferenceObject>();
	private CameraPreset _camera = new CameraPreset();
	private ViewportRenderSettings _settings = new ViewportRenderSettings();
	private int _overlayOpacity = 2;
	private string _customOverlayFile = "";

	public List<ViewportReferenceObject> ReferenceObjects
	{
		get => _referenceObjects;
		set => _referenceObjects = value;
	}

	public CameraPreset Camera
	{
		get => _camera;
		set => _camera = value;
	}

	public ViewportRenderSettings Settings
	{
		get => _settings;
		set => _settings = value;
	}

	/// <summary>
	/// Must match the field initialiser. A serializer that skips default values would otherwise
	/// restore a different value.
	/// </summary>
	[DefaultValue(2)]
	public int OverlayOpacity
	{
		get => _overlayOpacity;
		set => _overlayOpacity = value;
	}

	[DefaultValue(0)]
	public int OverlayImage { get; set; }

	public string CustomOverlayFile
	{
		get => _customOverlayFile;
		set => _customOverlayFile = value;
	}

	[OnDeserialized]
	internal void OnDeserialized(StreamingContext context)
	{
		// Only Camera and Settings are restored here. ReferenceObjects is left as deserialized.
		Camera ??= new CameraPreset();
		Settings ??= new ViewportRenderSettings();
	}
}
