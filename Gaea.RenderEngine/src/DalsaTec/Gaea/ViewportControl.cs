/*
 * Hosts a GPU terrain viewport inside WPF: on the first render callback it builds the device,
 * scene, camera, two camera controllers and an input adapter, then each frame updates the active
 * controller, draws the scene into an optional post-processing target and resolves any pending
 * screenshot. WPF's composition tick decides when a redraw is requested, optionally skipping ticks
 * by a smoothed frame-time estimate. Orbit and free-look controllers share one Camera, and
 * switching modes hands the current pose from one controller to the other. Public setters for fog,
 * FXAA, lighting, grids, terrain and input bindings only reach the engine once initialization has
 * created the objects they touch.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Wpf;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Backends.InputAdapters;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Gizmos;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.RenderEngine.Rendering.Terrain;
using Serilog;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CoreCursors = System.Windows.Input.Cursors;
using CoreRenderingEventArgs = System.Windows.Media.RenderingEventArgs;
using CoreCursor = System.Windows.Input.Cursor;
using CorePixelFormat = System.Drawing.Imaging.PixelFormat;
using CoreColor = System.Drawing.Color;
using CoreImage = System.Drawing.Image;
using CoreGraphics = System.Drawing.Graphics;
using CoreBitmap = System.Drawing.Bitmap;
using CoreImageLockMode = System.Drawing.Imaging.ImageLockMode;
using CoreRectangle = System.Drawing.Rectangle;
using MathHelper = OpenTK.Mathematics.MathHelper;
using Resolution = DalsaTec.Gaea.Engine.Resolution;

namespace DalsaTec.Gaea;
#pragma warning disable CA1416 

/// <summary>
/// WPF wrapper around <see cref="GLWpfControl"/> that provides input handling,
/// rendering, and screenshot support.
/// </summary>
public sealed class ViewportControl : GLWpfControl
{
	private OpenTKRenderDevice _device;
	private RenderScene _renderer;
	private SceneModel _scene;
	private Camera _camera;
	private ViewportController _controller;
	private IInputAdapter _inputAdapter;
	private OrbitCameraController _orbitCameraController;
	private FreeLookCameraController _freeLookCameraController;
	private ViewportState _viewportState;
	/// <summary>
	/// The mode is stored even before initialization; Initialize reads it to decide whether the
	/// initial orbit pose must be copied into the free-look controller.
	/// </summary>
	private ViewportCameraMode _cameraMode = ViewportCameraMode.Orbit;
	private bool _isLoaded;
	/// <summary>
	/// Set only at the end of Initialize and cleared on unload; while false, Initialize rebuilds
	/// everything on the next frame and SetCameraMode skips the pose hand-off.
	/// </summary>
	internal bool isRenderReady;
	/// <summary>
	/// Holds at most one pending screenshot request, guarded by _screenshotLock and taken by the
	/// render pass that completes it.
	/// </summary>
	private TaskCompletionSource<(PoolArray<byte> data, Resolution res)> _screenshotSource;
	private float _cameraSpeed = 1f;
	/// <summary>
	/// Remembers the orbit distance while free-look is active, because a free-look pose carries no
	/// distance, so returning to orbit can restore how far the camera sat from its target.
	/// </summary>
	private float _currentDistance = 4000;
	private readonly Lock _screenshotLock = new();
	private double _dpiScaleX = 1, _dpiScaleY = 1;
	private Resolution _resolution = new Resolution(1024, 1024);
	private bool _enableFxaa = true;
	private FxaaQuality _fxaaQuality;
	private bool _enableFog = true;
	private float _fogDensity = 0.25f;
	private Vector3 _fogAmbientColor = new Vector3(0.55f, 0.6f, 0.7f);
	private Vector3 _fogHorizonColor = new Vector3(0.7f, 0.6f, 0.55f);
	private Vector3 _fogZenithColor = new Vector3(0.0f, 0.1f, 0.2f);
	/// <summary>
	/// Stays false until OnLoaded has started the GL control, so composition ticks arriving earlier
	/// request no redraws.
	/// </summary>
	private bool _isRenderingWhenReady;
	private TimeSpan _previousRenderingTime;
	/// <summary>
	/// Exponentially smoothed seconds per composition tick, seeded at one seventieth of a second so
	/// the first throttle computation has a sensible value.
	/// </summary>
	private double _filteredFrameTime = 1.0 / 70.0;
	private int _frameCounter;
	/// <summary>
	/// Despite its name this holds how many composition ticks are skipped between redraws when
	/// throttling is on, and it is never below 1.
	/// </summary>
	private int _targetFps = 1;
	private bool _isFpsThrottlingEnabled;
	/// <summary>
	/// Divisor used in the throttle formula; with a 1/70 s smoothed tick it gives round(70 / 10) =
	/// 7 ticks per redraw.
	/// </summary>
	private const int _refreshRate = 10;
	internal GridObject gridOverlay;
	internal TerrainGridObject terrainOverlay;

	/// <summary>
	/// Contains contour line display settings including colors and visibility thresholds.
	/// </summary>
	public ContourSettings ContourSettings = new ContourSettings();

	/// <summary>
	/// The background color used to clear the viewport.
	/// </summary>
	public Float3 bgColor = new Float3(0.1098039f, 0.1098039f, 0.1098039f);

	/// <summary>
	/// Gets the active camera mode used by viewport camera controls.
	/// </summary>
	public ViewportCameraMode CameraMode
	{
		get => _cameraMode;
		private set => _cameraMode = value;
	}

	/// <summary>
	/// Gets whether the active camera mode is free-look.
	/// </summary>
	public bool IsFreeLookCamera
	{
		get => CameraMode == ViewportCameraMode.FreeLook;
	}

	/// <summary>
	/// Switches to orbit camera mode.
	/// </summary>
	public void UseOrbitCamera()
	{
		SetCameraMode(ViewportCameraMode.Orbit);
	}

	/// <summary>
	/// Switches to free-look camera mode.
	/// </summary>
	public void UseFreeLookCamera()
	{
		SetCameraMode(ViewportCameraMode.FreeLook);
	}

	/// <summary>
	/// Toggles between orbit and free-look camera modes.
	/// </summary>
	public void ToggleCameraMode()
	{
		SetCameraMode(CameraMode == ViewportCameraMode.Orbit
			? ViewportCameraMode.FreeLook
			: ViewportCameraMode.Orbit);
	}

	/// <summary>
	/// Sets the active camera mode and preserves the current view pose.
	/// </summary>
	/// <param name="mode">Requested camera mode.</param>
	public void SetCameraMode(ViewportCameraMode mode)
	{
		if (!Enum.IsDefined(mode))
		{
			throw new ArgumentOutOfRangeException(nameof(mode));
		}

		if (CameraMode == mode)
		{
			return;
		}

		// The pose hand-off needs both controllers and the camera; before initialization only the
		// mode is recorded and Initialize applies it later.
		if (isRenderReady && _camera != null && _orbitCameraController != null && _freeLookCameraController != null)
		{
			// The pose is read from the controller that is active right now, so the new controller
			// starts exactly where the view currently is.
			CameraPose pose = CameraMode == ViewportCameraMode.Orbit
				? _orbitCameraController.GetPose(_camera)
				: _freeLookCameraController.GetPose(_camera);

			if (mode == ViewportCameraMode.FreeLook)
			{
				// Orbit distance is saved before leaving orbit mode, because the free-look pose
				// cannot hold it.
				_currentDistance = _orbitCameraController.Distance;
				_freeLookCameraController.SetPose(pose, _camera);
			}
			else
			{
				// Restoring the saved distance before SetPose lets the orbit controller place its
				// target that far in front of the free-look position.
				_orbitCameraController.Distance = _currentDistance;
				_orbitCameraController.SetPose(pose, _camera);
			}
		}

		// The mode changes only after the pose transfer, so the branch above still sees the old
		// mode.
		CameraMode = mode;
		InvalidateVisual();
	}

	/// <summary>
	/// Gets the 3D scene model.
	/// </summary>
	public SceneModel Scene
	{
		// Throws instead of returning null so callers running before the first render frame fail
		// with a clear message.
		get =>
			_scene ??
			throw new InvalidOperationException("The scene is not yet initialized.");
	}

	/// <summary>
	/// Gets or sets the heightmap resolution used for terrain generation.
	/// </summary>
	public Resolution Resolution
	{
		get => _resolution;
		set => _resolution = value;
	}

	/// <summary>
	/// Gets the horizontal DPI scale factor of the display.
	/// </summary>
	public double DpiScaleX
	{
		get => _dpiScaleX;
	}

	/// <summary>
	/// Gets the vertical DPI scale factor of the display.
	/// </summary>
	public double DpiScaleY
	{
		get => _dpiScaleY;
	}

	/// <summary>
	/// Gets or sets whether FXAA anti-aliasing is enabled.
	/// </summary>
	public bool EnableFxaa
	{
		get => _enableFxaa;
		set
		{
			_enableFxaa = value;
			// When no device exists yet, the flag is only cached here and nothing is sent to the
			// engine.
			_device?.SetPostEffectEnabled("Gaea.Fxaa", value);
		}
	}

	/// <summary>
	/// Gets or sets the FXAA quality preset.
	/// </summary>
	public FxaaQuality FxaaQuality
	{
		get => _fxaaQuality;
		set
		{
			_fxaaQuality = value;
			// The quality preset goes to the PoissonBlurEffect post effect as its integer Quality;
			// if the device or effect does not exist yet, only the cached value changes.
			PoissonBlurEffect fxaa = _device?.GetPostEffect<PoissonBlurEffect>();
			if(fxaa == null)
			{
				return;
			}

			fxaa.Quality = (int)value;
		}
	}

	/// <summary>
	/// Gets or sets whether atmospheric fog is enabled.
	/// </summary>
	public bool EnableFog
	{
		get => _enableFog;
		set
		{
			_enableFog = value;
			_device?.SetPostEffectEnabled("Gaea.Fog", value);
		}
	}

	/// <summary>
	/// Gets or sets the fog density.
	/// </summary>
	public float FogDensity
	{
		get => _fogDensity;
		set
		{
			_fogDensity = value;
			// Each fog setter follows one pattern: the value is always cached in its field, and it
			// is written to the LightingEffect (the fog pass) only when the device and that
			// effect both exist.
			LightingEffect fog = _device?.GetPostEffect<LightingEffect>();
			if(fog == null)
			{
				return;
			}

			fog.Strength = value;
		}
	}

	/// <summary>
	/// Gets or sets the fog ambient color.
	/// </summary>
	public Vector3 FogAmbientColor
	{
		get => _fogAmbientColor;
		set
		{
			_fogAmbientColor = value;
			LightingEffect fog = _device?.GetPostEffect<LightingEffect>();
			if(fog == null)
			{
				return;
			}
			fog.AmbientColor = value;
		}
	}

	/// <summary>
	/// Gets or sets the fog horizon color.
	/// </summary>
	public Vector3 FogHorizonColor
	{
		get => _fogHorizonColor;
		set
		{
			_fogHorizonColor = value;
			LightingEffect fog = _device?.GetPostEffect<LightingEffect>();
			if(fog == null)
			{
				return;
			}
			fog.SunColor = value;
		}
	}

	/// <summary>
	/// Gets or sets the fog zenith color.
	/// </summary>
	public Vector3 FogZenithColor
	{
		get => _fogZenithColor;
		set
		{
			_fogZenithColor = value;
			LightingEffect fog = _device?.GetPostEffect<LightingEffect>();
			if(fog == null)
			{
				return;
			}
			fog.ShadowColor = value;
		}
	}

	/// <summary>
	/// Gets or sets the atmospheric fog type.
	/// </summary>
	public FogMode FogMode
	{
		get => (FogMode)_device?.GetPostEffect<LightingEffect>()?.LightingMode;
		set
		{
			var fog = _device?.GetPostEffect<LightingEffect>();
			if(fog == null)
			{
				return;
			}
			fog.LightingMode = (int)value;
		}
	}

	/// <summary>
	/// Occurs when the viewport has finished loading and initialization.
	/// </summary>
	public event ViewportLoadedHandler ViewportLoaded;

	/// <summary>
	/// Enables FPS throttling to the current monitor refresh rate.
	/// </summary>
	public void EnableFpsThrottling()
	{
		// Throttling takes effect on the next composition tick; see OnCompositionTargetRendering
		// for how the skip count is derived.
		_isFpsThrottlingEnabled = true;
	}

	/// <summary>
	/// Disables FPS throttling.
	/// </summary>
	public void DisableFpsThrottling()
	{
		_isFpsThrottlingEnabled = false;
	}

	/// <summary>
	/// Invoked when the DPI changes for the viewport.
	/// </summary>
	/// <param name="oldDpi">The old DPI scale.</param>
	/// <param name="newDpi">The new DPI scale.</param>
	protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
	{
		base.OnDpiChanged(oldDpi, newDpi);
		// These cached scales are what the input adapter reads through its delegates; framebuffer
		// sizing queries the DPI directly instead.
		_dpiScaleX = newDpi.DpiScaleX;
		_dpiScaleY = newDpi.DpiScaleY;
	}

	/// <summary>
	/// Captures the current DPI scale factors from WPF.
	/// </summary>
	private void CaptureDpiScale()
	{
		DpiScale dpi = VisualTreeHelper.GetDpi(this);
		_dpiScaleX = dpi.DpiScaleX;
		_dpiScaleY = dpi.DpiScaleY;
	}

	/// <summary>
	/// Releases retained keyboard modifiers from the active input adapter.
	/// </summary>
	internal void ResetInputAdapter()
	{
		// Only the WPF adapter keeps modifier state, so other adapter types are left untouched.
		if(_inputAdapter is WpfInputAdapter wpfInputAdapter)
		{
			wpfInputAdapter.ResetState();
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ViewportControl"/> class.
	/// </summary>
	public ViewportControl()
	{
		// Focusable is needed so the control can receive keyboard input for movement keys and
		// modifiers.
		Focusable = true;

		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		// Releasing modifiers on focus loss stops a key such as Alt that was held while focus
		// moved away from staying latched inside the adapter.
		LostFocus += OnViewportLostFocus;
	}

	/// <summary>
	/// Releases modifier state when the viewport loses keyboard focus.
	/// </summary>
	/// <param name="sender">The event sender.</param>
	/// <param name="e">The event data.</param>
	private void OnViewportLostFocus(object sender, RoutedEventArgs e)
	{
		(_inputAdapter as WpfInputAdapter)?.ResetState();
	}

	/// <summary>
	/// Handler for viewport control load completion.
	/// </summary>
	/// <param name="sender">The event sender.</param>
	/// <param name="e">The event data.</param>
	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		Log.Debug(nameof(OnLoaded));

		// WPF can raise Loaded more than once, for example after the control is re-parented, so
		// setup runs only once per load/unload cycle.
		if(_isLoaded)
		{
			return;
		}

		Log.Debug($"{nameof(ViewportControl)} loaded.");

		_isLoaded = true;

		Focusable = true;
		IsHitTestVisible = true;

		// Removing before adding keeps exactly one subscription even if a handler survived an
		// earlier cycle.
		Render -= Render_FrameStep;
		Render += Render_FrameStep;

		CompositionTarget.Rendering -= OnCompositionTargetRendering;
		CompositionTarget.Rendering += OnCompositionTargetRendering;

		CaptureDpiScale();

		// Requests an OpenGL 4.5 context without multisampling and with on-demand rendering, so
		// frames are drawn only when InvalidateVisual is called.
		try
		{
			// An InvalidOperationException from Start is swallowed, so loading still enables
			// rendering below.
			Start(new GLWpfControlSettings
			{
				MajorVersion = 4,
				MinorVersion = 5,
				Samples = 0,
				RenderContinuously = false
			});
		}
		catch(InvalidOperationException)
		{
		}
		_isRenderingWhenReady = true;

		InvalidateVisual();
	}

	/// <summary>
	/// Handler for viewport control unload.
	/// </summary>
	/// <param name="sender">The event sender.</param>
	/// <param name="e">The event data.</param>
	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		Log.Debug(nameof(OnUnloaded));

		// Unsubscribing from the static CompositionTarget event stops the timer from keeping this
		// control alive and redrawing it after unload.
		CompositionTarget.Rendering -= OnCompositionTargetRendering;
		Render -= Render_FrameStep;

		_inputAdapter?.Dispose();
		_inputAdapter = null;

		// Clearing the ready flag makes the next render frame run Initialize in full, building a
		// fresh device, scene, camera and controllers.
		isRenderReady = false;
		_isLoaded = false;
	}

	/// <summary>
	/// Even handler when the run-loop is rendering new frames.
	/// </summary>
	/// <param name="sender">The event sender.</param>
	/// <param name="e">The event data.</param>
	private void OnCompositionTargetRendering(object sender, EventArgs e)
	{
		if(!_isRenderingWhenReady)
		{
			return;
		}

		// WPF raises CompositionTarget.Rendering with RenderingEventArgs, which is what provides
		// the RenderingTime used below.
		CoreRenderingEventArgs args = (CoreRenderingEventArgs)(object)e;

		// WPF can raise this event several times for one composition frame with the same
		// RenderingTime, so repeats are ignored.
		if(args.RenderingTime == _previousRenderingTime)
		{
			return;
		}

		// The first tick has no previous time to measure from, so it only records the timestamp.
		if(_previousRenderingTime != TimeSpan.Zero)
		{
			double frameTime = (args.RenderingTime - _previousRenderingTime).TotalSeconds;
			// Smoothing factor 0.08: with a 1/70 s estimate (0.01429) and a measured 1/60 s tick
			// (0.01667), the estimate becomes 0.01429 + 0.00238 × 0.08 ≈ 0.01448.
			_filteredFrameTime += (frameTime - _filteredFrameTime) * 0.080;
		}

		_previousRenderingTime = args.RenderingTime;

		// Continuing that example, 1 / (0.01448 × 10) ≈ 6.9 rounds to 7, so with throttling on
		// only every seventh tick requests a redraw.
		_targetFps = Math.Max(1, (int)Math.Round(1.000 / (_filteredFrameTime * _refreshRate)));

		if(_isFpsThrottlingEnabled)
		{
			// The counter is pre-incremented, so with a target of 1 every tick passes.
			if(++_frameCounter < _targetFps)
			{
				return;
			}
		}

		// Reset whether or not throttling is on, so enabling it later starts counting from zero.
		_frameCounter = 0;

		InvalidateVisual();
	}

	private void Initialize()
	{
		if(isRenderReady)
		{
			return;
		}

		// Runs on the GL thread inside the render callback, so a current context exists when the
		// device is created.
		_device = new OpenTKRenderDevice();
		_renderer = new RenderScene(_device);
		_scene = new SceneModel();
		_camera = new Camera();
		_viewportState = new ViewportState();
		_controller = new ViewportController(_renderer);
		// Both controllers get the scene before any input or update reaches them.
		_freeLookCameraController = new FreeLookCameraController
		{
			Scene = _scene
		};
		_orbitCameraController = new OrbitCameraController
		{
			Scene = _scene
		};
		// The adapter gets a factory instead of a single context because sizes and lighting change
		// between events; the DPI delegates read the fields OnDpiChanged keeps current.
		_inputAdapter = new WpfInputAdapter(
			this,
			_controller,
			_scene,
			CreateRenderContext,
			() => _dpiScaleX,
			() => _dpiScaleY);

		// ViewportLoaded is raised from inside this call, when controllers and scene exist but
		// post effects are not yet added and isRenderReady is still false.
		InitializeTerrain();

		// Initial view: orbiting the world origin at distance 4000 with yaw 0.8 and pitch −0.65
		// radians, the same defaults ResetCamera uses.
		_orbitCameraController.SetOrbit(
			Vector3.Zero,
			4000f,
			0.8f,
			-0.65f,
			_camera);
		_freeLookCameraController.Yaw = 0.8f;
		_freeLookCameraController.Pitch = -0.65f;
		// Reapplies any speed set before initialization, since CameraSetSpeed cannot reach
		// controllers that did not exist yet.
		CameraSetSpeed(_cameraSpeed);

		// Fog is added before blur, which fixes their order in the post-effect list.
		_device.PostEffects.Add(new LightingEffect(_device));
		_device.PostEffects.Add(new PoissonBlurEffect(_device));

		var renderContext = CreateRenderContext();
		// A zero-length update applies the orbit to the camera without any time-based movement
		// before the first frame is drawn.
		_orbitCameraController.Update(_camera, _controller.Input, 0f, renderContext);

		// If free-look was chosen before initialization, it starts from the orbit pose computed
		// above.
		if(CameraMode == ViewportCameraMode.FreeLook)
		{
			_freeLookCameraController.SetPose(_orbitCameraController.GetPose(_camera), _camera);
		}

		// Set last so a failure earlier in this method leaves the control uninitialized and the
		// next frame tries again.
		isRenderReady = true;
	}

	/// <summary>
	/// Re-aligns both camera controllers to a new target and orientation.
	/// </summary>
	/// <param name="target">World-space point at the viewport center.</param>
	/// <param name="distance">Distance from target in world units.</param>
	/// <param name="yaw">Horizontal rotation in radians.</param>
	/// <param name="pitch">Vertical rotation in radians.</param>
	public void ResetCamera(Vector3 target, float distance = 4000f, float yaw = 0.8f, float pitch = -0.65f)
	{
		if(_orbitCameraController == null || _freeLookCameraController == null)
		{
			return;
		}

		// Clamping to the orbit controller's limits keeps the stored distance valid for a later
		// switch back to orbit.
		_currentDistance = Math.Clamp(distance, _orbitCameraController.MinDistance, _orbitCameraController.MaxDistance);
		// In free-look mode the orbit state is updated without touching the camera (null), so the
		// free-look pose set below is what the camera shows.
		_orbitCameraController.SetOrbit(target, _currentDistance, yaw, pitch, IsFreeLookCamera ? null : _camera);

		if(IsFreeLookCamera && _camera != null)
		{
			// Unit view direction from yaw and pitch: with yaw 0 and pitch 0 it is (0, −1, 0), so
			// the camera is placed at target + (0, distance, 0), looking back at the target.
			Vector3 direction = new(
				MathF.Sin(yaw) * MathF.Cos(pitch),
				-MathF.Cos(yaw) * MathF.Cos(pitch),
				MathF.Sin(pitch));
			_freeLookCameraController.SetPose(new CameraPose(target - direction * _currentDistance, yaw, pitch), _camera);
		}

		InvalidateVisual();
	}

	/// <summary>
	/// Sets walk- and pan-speed amplifier of <see cref="Camera"/>
	/// while <see cref="OrbitCameraController"/> is active.
	/// </summary>
	/// <param name="speed">The overall amplifier to set.</param>
	public void CameraSetSpeed(float speed = 100f)
	{
		// Stored so Initialize can apply it once controllers exist.
		_cameraSpeed = speed;

		if(_freeLookCameraController != null)
		{
			// At speed 1 this gives a free-look move speed of 3.45 and an orbit move speed of
			// 0.005; with the default 100 they become 345 and 0.5.
			_freeLookCameraController.MoveSpeed = 3.45f * speed;
		}

		if(_orbitCameraController != null)
		{
			_orbitCameraController.MoveSpeed = 0.005f * speed;
		}
	}

	/// <summary>
	/// Sets the field of view of the <see cref="Camera"/>.
	/// </summary>
	/// <param name="fov">The field of view to set.</param>
	public void CameraSetFOV(float fov = 100f)
	{
		if(_camera == null)
		{
			return;
		}

		_camera.FieldOfView = fov;
	}

	/// <summary>
	/// The method that renders each frame.
	/// </summary>
	/// <param name="delta">The time passed.</param>
	private void Render_FrameStep(TimeSpan delta)
	{
		try
		{
			// Returns immediately once the viewport is ready, so every frame can call it.
			Initialize();

			if(_device == null || _renderer == null || _scene == null ||
				_camera == null || _viewportState == null ||
				_controller == null || _orbitCameraController == null ||
				_freeLookCameraController == null || _inputAdapter == null)
			{
				return;
			}

			(int Width, int Height) framebufferSize = GetFramebufferSize();

			// Size is in physical pixels; CreateRenderContext sets it again, so the viewport state
			// always matches the current framebuffer.
			_viewportState.SetSize(
				framebufferSize.Width,
				framebufferSize.Height);

			var renderContext = CreateRenderContext();

			// Only the active controller processes input, so the inactive one keeps the pose it
			// had at the last mode switch.
			if(IsFreeLookCamera)
			{
				_freeLookCameraController.Update(_camera, _controller.Input, (float)delta.TotalSeconds, renderContext);
			}
			else
			{
				_orbitCameraController.Update(_camera, _controller.Input, (float)delta.TotalSeconds, renderContext);
			}
			// The cursor reflects whatever action the active controller reported in this frame's
			// update.
			Cursor = GetCursor(CameraMode == ViewportCameraMode.Orbit
				? _orbitCameraController.CurrentAction
				: _freeLookCameraController.CurrentAction);

			// The scene goes to an offscreen target only when at least one post effect is on;
			// otherwise it is drawn straight to the control's framebuffer.
			bool isPostProcessingRequiredAndEnabled = EnableFxaa || EnableFog;

			_device.BeginFrame();

			if(isPostProcessingRequiredAndEnabled)
			{
				_device.BeginSceneTarget(renderContext);
			}
			_device.SetViewport(0, 0, framebufferSize.Width, framebufferSize.Height);
			_device.Clear(bgColor.X, bgColor.Y, bgColor.Z, 1f);
			_renderer.Render(_scene, renderContext);
			// Reading the GL error flag clears any error left by scene rendering, so later GL
			// calls start from a clean state.
			GL.GetError();

			// Pending input is handled after the scene is drawn, with the same context the frame
			// used.
			_inputAdapter.ProcessPending(renderContext);

			if(isPostProcessingRequiredAndEnabled)
			{
				_device.EndSceneTarget(renderContext);
			}
			// The screenshot is read after post effects have resolved into the framebuffer and
			// before the frame ends, so it matches what is displayed.
			TryCompleteScreenshot(new Resolution(_viewportState.Width, _viewportState.Height));
			_device.EndFrame();
		}
		catch(Exception)
		{
			throw;
		}
	}

	/// <summary>
	/// Maps camera actions to WPF cursor values.
	/// </summary>
	/// <param name="action">Current camera action.</param>
	/// <returns>Cursor value for WPF.</returns>
	private static CoreCursor GetCursor(CameraAction action)
	{
		// Actions without a mapping yield null, which restores WPF's default cursor.
		return action switch
		{
			CameraAction.Rotate => CoreCursors.Cross,
			CameraAction.Pan => CoreCursors.SizeAll,
			CameraAction.Zoom => CoreCursors.SizeNS,
			CameraAction.Move => CoreCursors.SizeAll,
			CameraAction.MoveVertical => CoreCursors.ScrollNS,
			_ => null
		};
	}

	private RenderContext CreateRenderContext()
	{
		// The input adapter calls this through its delegate; before Initialize has created these
		// objects it throws instead of returning a half-built context.
		if(_device == null || _camera == null || _viewportState == null)
		{
			throw new InvalidOperationException("The viewport has not been initialized.");
		}

		(int Width, int Height) framebufferSize = GetFramebufferSize();

		_viewportState.SetSize(framebufferSize.Width, framebufferSize.Height);

		// Lighting and contour settings are passed by reference, so SetLight and ContourSettings
		// changes are picked up at the next frame.
		return new RenderContext(
			_device,
			_camera,
			_viewportState.ViewportType,
			_viewportState,
			_scene.LightingSettings,
			ContourSettings);
	}

	private (int Width, int Height) GetFramebufferSize()
	{
		DpiScale dpi = VisualTreeHelper.GetDpi(this);
		// Converts device-independent size to physical pixels: an 800×600 control at 150% scale
		// gives 1200×900; the minimum of 1 keeps a collapsed control from producing a zero-size
		// viewport.
		int w = Math.Max(1, (int)Math.Round(ActualWidth  * dpi.DpiScaleX));
		int h = Math.Max(1, (int)Math.Round(ActualHeight * dpi.DpiScaleY));
		return (w, h);
	}

	private void InitializeTerrain()
	{
		if(_scene == null)
		{
			throw new InvalidOperationException("The scene model is not available.");
		}

		// Default terrain is 5000 by 5000 with a height scale of 2500, in the units
		// TerrainDefinition uses.
		TerrainDefinition definition = new(5000f, 5000f, 2500f);

		TerrainData terrain = new(definition);
		// The terrain is attached to the scene before its data is filled in, and the maps are
		// handed over without disposing anything old.
		_scene.SetTerrain(terrain);
		Map    map     = GenerateHeightmap(Resolution, 10f);
		RgbTextureData  albedo  = GenerateAlbedo(map, definition);
		terrain.SetHeightmap(map, disposeOld: false);
		terrain.SetAlbedo(albedo, disposeOld: false);

		gridOverlay = new GridObject("_grid");
		// The terrain grid overlay is bound to this terrain instance; a later SetTerrain call
		// updates that same instance once a terrain exists.
		terrainOverlay = new TerrainGridObject("_terrainGrid", terrain);

		_scene.AddObject(gridOverlay);
		_scene.AddObject(terrainOverlay);

		// Subscribers run during the first render frame, on the rendering thread inside
		// Initialize.
		OnViewportLoaded();
	}

	/// <summary>
	/// Removes all annotations from the scene.
	/// </summary>
	public void ClearAllAnnotations()
	{
		// ToArray takes a snapshot so objects can be removed from the scene without changing the
		// sequence being enumerated.
		var annotations = _scene.Objects.Where(o => o is HexGizmo25).ToArray();
		foreach(var annotation in annotations)
		{
			_scene.RemoveObject(annotation);
		}
	}

	/// <summary>
	/// Gets whether initialization has built the device, scene, camera and controllers.
	/// </summary>
	public bool IsReady => isRenderReady;

	/// <summary>
	/// Gets the orientation grid overlay, or null before initialization.
	/// </summary>
	public GridObject Grid => gridOverlay;

	/// <summary>
	/// Gets the scene object that draws the terrain, or null before initialization.
	/// </summary>
	public TerrainGridObject TerrainObject => terrainOverlay;

	/// <summary>
	/// Stops composition ticks from requesting redraws; explicit redraws (camera changes,
	/// screenshots) still render, and the next load starts ticking again.
	/// </summary>
	public void PauseRendering() => _isRenderingWhenReady = false;

	/// <summary>
	/// Frees the terrain's maps by putting a flat placeholder of the given size in their place.
	/// </summary>
	/// <param name="size">Placeholder heightmap size in texels per side.</param>
	public void Clear(int size)
	{
		TerrainData terrain = _scene?.Terrain;
		if(terrain == null)
		{
			return;
		}

		Map map = GenerateHeightmap(new Resolution(size, size));
		terrain.SetHeightmap(map, disposeOld: true);
		terrain.SetAlbedo(GenerateAlbedo(map, terrain.Definition), disposeOld: true);
		InvalidateVisual();
	}

	/// <summary>
	/// Tears the viewport down as unloading does; the next render frame builds it anew.
	/// </summary>
	public void Dispose() => OnUnloaded(this, null);

	/// <summary>
	/// Gets the current orbit camera yaw in radians.
	/// </summary>
	/// <returns>Yaw angle in radians.</returns>
	public float GetCameraYaw()
	{
		if(_camera == null)
		{
			return 0f;
		}

		// Reads the shared camera, so the result follows whichever controller last moved it.
		return _camera.Yaw;
	}

	/// <summary>
	/// Sets the orbit camera yaw while preserving target and distance.
	/// </summary>
	/// <param name="yaw">Yaw angle in radians.</param>
	public void SetCameraYaw(float yaw)
	{
		if(_camera == null)
		{
			return;
		}

		// Free-look keeps its position and pitch and replaces only the yaw.
		if(IsFreeLookCamera && _freeLookCameraController != null)
		{
			_freeLookCameraController.SetPose(new CameraPose(_camera.Position, yaw, _freeLookCameraController.Pitch), _camera);
			return;
		}

		// Orbit keeps target, distance and pitch, so the camera swings around the same point.
		_orbitCameraController?.SetOrbit(_orbitCameraController.Target, _orbitCameraController.Distance, yaw, _orbitCameraController.Pitch, _camera);
	}

	
	/// <summary>
	/// Gets the current camera pose snapshot.
	/// </summary>
	/// <returns>Current camera pose.</returns>
	public CameraPosition GetCamera()
	{
		if(IsFreeLookCamera)
		{
			// In free-look the snapshot has distance 0 and stores the camera position in the
			// target slot; SetCamera reads it back the same way in that mode.
			return new CameraPosition(0, _freeLookCameraController.Yaw, _freeLookCameraController.Pitch, _freeLookCameraController.Position);
		}

		return new CameraPosition(_orbitCameraController.Distance, _orbitCameraController.Yaw, _orbitCameraController.Pitch, _orbitCameraController.Target);
	}

	/// <summary>
	/// Applies a pose snapshot to the active camera.
	/// </summary>
	/// <param name="campos">Pose snapshot to apply.</param>
	public void SetCamera(CameraPosition campos)
	{
		if(IsFreeLookCamera)
		{
			_freeLookCameraController.SetPose(new CameraPose(campos.Target, campos.Yaw, campos.Pitch), _camera);
		}
		else
		{
			// Keeping _currentDistance in step means a later free-look round trip restores this
			// distance.
			_currentDistance = campos.Distance;
			_orbitCameraController.SetOrbit(campos.Target, campos.Distance, campos.Yaw, campos.Pitch, _camera);
		}
		InvalidateVisual();
	}

	/// <summary>
	/// Sets or creates the terrain in the scene with the given heightmap, albedo and definition.
	/// </summary>
	/// <param name="heightmap">The heightmap to use for terrain geometry.</param>
	/// <param name="color">The terrain RGB albedo texture (3 bytes per texel).</param>
	/// <param name="definition">Physical terrain dimensions and vertical scale.</param>
	/// <param name="disposeOld">Whether to dispose the previous heightmap and albedo arrays.</param>
	public void SetTerrain(Map heightmap, PoolArray<byte> color, TerrainDefinition definition, bool disposeOld = true )
	{
		if(_scene == null)
		{
			Log.Error("The scene is not available.");
			return;
		}
		// The first call creates the terrain; later calls reuse the existing TerrainData, so
		// overlays bound to it keep working.
		if(_scene.Terrain == null)
		{
			TerrainData terrain = new(definition);
			terrain.SetHeightmap(heightmap, disposeOld);
			// The color buffer is wrapped with the heightmap's resolution, so it must hold 3 bytes
			// for every heightmap texel.
			terrain.SetAlbedo(new RgbTextureData(color, heightmap.Resolution), disposeOld);
			_scene.SetTerrain(terrain);
		}
		else
		{
			_scene.Terrain.SetDefinition(definition);
			_scene.UpdateTerrain(heightmap, new RgbTextureData(color, heightmap.Resolution), disposeOld);
		}
	}

	/// <summary>
	/// Sets the visibility of the orientation grid and ground plane grid overlay.
	/// </summary>
	/// <param name="gridVisible">Whether the 3D arrow orientation grid is visible.</param>
	/// <param name="groundVisible">Whether the flat ground plane grid overlay is visible.</param>
	public void SetGrid(bool gridVisible, bool groundVisible)
	{
		if(gridOverlay == null)
		{
			return;
		}
		// Visible hides the whole grid object, while showGrid switches only the ground plane part.
		gridOverlay.Visible = gridVisible;
		gridOverlay.showGrid = groundVisible;
	}

	/// <summary>
	/// Sets the sun direction, sun color and ambient color used for Lambert shading.
	/// </summary>
	/// <param name="sunDirection">World-space direction toward the sun.</param>
	/// <param name="sunColor">RGB color of the sun light.</param>
	/// <param name="ambientColor">RGB color of the ambient light.</param>
	public void SetLight(Vector3 sunDirection, Vector3 sunColor, Vector3 ambientColor)
	{
		if(_scene == null)
		{
			Log.Error("The scene is not available.");
			return;
		}
		// No redraw is requested here; the new values appear at the next rendered frame.
		_scene.LightingSettings.SunDirection = sunDirection;
		_scene.LightingSettings.SunColor     = sunColor;
		_scene.LightingSettings.AmbientColor = ambientColor;
	}

	/// <summary>
	/// Creates a placeholder heightmap with the given resolution.
	/// </summary>
	/// <param name="res">The resolution of the heightmap to generate.</param>
	/// <param name="factor">The amplitude factor (unused).</param>
	/// <returns>The generated heightmap.</returns>
	public static Map GenerateHeightmap(Resolution res, float factor = 10f)
	{
		return new Map(res, 1, new float[1]);
	}

	/// <summary>
	/// Builds an RGB texture array encoding terrain shading.
	/// </summary>
	private static RgbTextureData GenerateAlbedo(Map     heightmap,
											 TerrainDefinition definition)
	{
		// Builds a grey hillshade from heightmap slopes, with one RGB triple per texel.
		int    w     = heightmap.Resolution.X;
		int    h     = heightmap.Resolution.Y;
		PoolArray<byte> rgb   = new PoolArray<byte>(w * h * 3);

		// Texel spacing divides by w − 1 because the edge texels sit at both ends of the span;
		// Math.Max avoids dividing by zero for a one-texel map.
		float spacingX = definition.WidthMeters  / Math.Max(1, w - 1);
		float spacingY = definition.LengthMeters / Math.Max(1, h - 1);
		float heightM  = definition.HeightMeters;
		// Normalizing makes the dot product below a true cosine between the surface normal and the
		// light.
		Vector3 lightDir  = Vector3.Normalize(new Vector3(-0.4f, -0.6f, 0.7f));

		// Rows are shaded in parallel; each row writes only its own byte range, so no locking is
		// needed.
		System.Threading.Tasks.Parallel.For(
			0, h,
			y =>
			{
				// Neighbor indices are clamped at the edges, so border texels fall back to
				// one-sided differences.
				int sy= y > 0 ? y - 1 : y;
				int ny  = y + 1 < h ? y + 1 : y;

				for(int x = 0; x < w; x++)
				{
					int sx = x > 0 ? x - 1 : x;
					int nx   = x + 1 < w ? x + 1 : x;

					float hL = heightmap[sx, y];
					float hR = heightmap[nx, y];
					float hD = heightmap[x, sy];
					float hU = heightmap[x, ny];

					// Central difference scaled by the height range: a normalized rise of 0.01
					// over two 5 m spacings with a 2500 height scale gives a slope of 25 / 10 =
					// 2.5.
					float slopeX = (hR - hL) * heightM / (2f * spacingX);
					float slopeY = (hU - hD) * heightM / (2f * spacingY);

					// A height field's unnormalized normal is (−dz/dx, −dz/dy, 1).
					Vector3 normal = Vector3.Normalize(
						new Vector3(-slopeX, -slopeY, 1f));
					float   ndotl = Math.Clamp(Vector3.Dot(normal, lightDir), 0f, 1f);

					// Shade lies between 25 (facing away) and 178 (facing the light); flat ground
					// has ndotl ≈ 0.697, giving (0.1 + 0.418) × 255 ≈ 132.
					byte shade = (byte)((0.1f + ndotl * 0.6f) * 255f);
					int  idx   = (y * w + x) * 3;
					rgb[idx+0] = shade;
					rgb[idx+1] = shade;
					rgb[idx+2] = shade;
				}
			});

		return new RgbTextureData(rgb, heightmap.Resolution);
	}

	/// <summary>
	/// Requests an asynchronous screenshot of the current framebuffer.
	/// Multiple concurrent requests share the same result.
	/// </summary>
	public Task<(PoolArray<byte> data, Resolution res)> CaptureScreenshotAsync()
	{
		// The lock makes the check and the creation atomic, so concurrent callers either join the
		// pending request or create exactly one.
		using(_screenshotLock.EnterScope())
		{

			if(_screenshotSource != null)
			{
				return _screenshotSource.Task;
			}

			// Continuations run asynchronously so awaiting code does not execute on the render
			// thread inside TryCompleteScreenshot.
			_screenshotSource =
				new TaskCompletionSource<(PoolArray<byte> data, Resolution res)> (TaskCreationOptions.RunContinuationsAsynchronously);

			// Forces a frame, since with on-demand rendering no frame might otherwise come to
			// fulfil the request.
			InvalidateVisual();

			return _screenshotSource.Task;
		}
	}

	/// <summary>
	/// Completes a pending screenshot request after rendering.
	/// </summary>
	/// <param name="viewportSize">Current viewport size in pixels.</param>
	private void TryCompleteScreenshot(Resolution viewportSize)
	{
		TaskCompletionSource<(PoolArray<byte> data, Resolution res)> source;

		using(_screenshotLock.EnterScope())
		{

			// The pending request is taken and cleared under the lock; a request arriving after
			// this point waits for the next frame.
			source = _screenshotSource;
			_screenshotSource = null;
		}

		if(source == null)
		{
			return;
		}

		try
		{
			// Reads RGB rows flipped vertically, because GL framebuffer rows start at the bottom
			// while image rows start at the top.
			PoolArray<byte> screenshot =
				_device.ReadCurrentFramebufferRgb(
					viewportSize,
					flipY: true);

			// Every caller that shared the request receives this same buffer.
			source.SetResult((screenshot, viewportSize));
		}
		catch(Exception error)
		{
			// Failures go to the awaiting callers instead of escaping the render callback.
			source.SetException(error);
		}
	}

	/// <summary>
	/// Reads an embedded PNG resource from the assembly and returns it as RGBA byte data.
	/// </summary>
	/// <param name="resourceName">The full resource name within the assembly (e.g. "BootStrap.cursors.pencil.png").</param>
	/// <param name="resolution">Output resolution of the returned image.</param>
	/// <returns>RGBA pixel data (4 bytes per pixel).</returns>
	public static PoolArray<byte> ReadEmbeddedPngRgba(string resourceName, out Resolution resolution)
	{
		using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName) ?? throw new InvalidOperationException("Embedded cursor resource " + resourceName + " not found.");
		using CoreBitmap loaded = new CoreBitmap(stream);
		using CoreBitmap alphaWhite = new CoreBitmap(
			loaded.Width, loaded.Height,
			CorePixelFormat.Format32bppArgb);
		// Drawing onto a 32-bit ARGB bitmap over a transparent background converts any source
		// pixel format (paletted, 24-bit and so on) into one layout the loop below can read.
		using (CoreGraphics graphics = CoreGraphics.FromImage(alphaWhite) ) { 
		graphics.Clear(CoreColor.Transparent);
		graphics.DrawImage(loaded, 0, 0, loaded.Width, loaded.Height);
		}

		// The resolution is reported through the out parameter so callers know how to read the
		// 4-bytes-per-pixel output.
		resolution = new Resolution
		{
			X = alphaWhite.Width, 
			Y = alphaWhite.Height
		};
		CoreRectangle lockRect
			= new CoreRectangle(
				0, 0, alphaWhite.Width, alphaWhite.Height);
		CoreImageLockMode lockMode =
			CoreImageLockMode.ReadOnly;

		CorePixelFormat lockFormat =
			CorePixelFormat.Format32bppArgb;

		// The bits stay locked until the finally block, which unlocks them even if copying throws.
		BitmapData data =
			alphaWhite.LockBits(lockRect, lockMode, lockFormat);

		try
		{
			// This is the whole locked buffer (stride times rows), including any padding at the
			// end of each row.
			int bytesPerRow =
				data.Stride * data.Height;

			using(PoolArray<byte> rowsPadded = new(bytesPerRow))
			{
				Marshal.Copy(
					data.Scan0,     // native pointer
					rowsPadded.Data,     // managed destination
					0,
					bytesPerRow);

				// The output is packed tightly at 4 bytes per pixel and ownership passes to the
				// caller, while the padded copy is disposed here.
				PoolArray<byte> output = new(alphaWhite.Width * alphaWhite.Height * 4);
				for(int y = 0; y < alphaWhite.Height; y++)
				{
					// Source rows advance by Stride and destination rows by Width × 4, which
					// removes any row padding.
					int srcRow = y * data.Stride;
					int dstRow = y * alphaWhite.Width * 4;
					for(int x = 0; x < alphaWhite.Width; x++)
					{
						// GDI+ 32bpp ARGB pixels lie in memory as B, G, R, A, so bytes 2 and 0 are
						// swapped to produce R, G, B, A.
						int src = srcRow + x * 4;
						int dst = dstRow + x * 4;
						// BGRA → RGBA
						output[dst + 0] = rowsPadded[src + 2];
						output[dst + 1] = rowsPadded[src + 1];
						output[dst + 2] = rowsPadded[src + 0];
						output[dst + 3] = rowsPadded[src + 3];
					}
				}
				return output;
			}
		}
		finally
		{
			// Unlocking must happen after the copy and before the bitmap is disposed by its using
			// declaration.
			alphaWhite.UnlockBits(data);
		}
	}

	/// <summary>
	/// Configures input bindings for camera orbit interaction.
	/// </summary>
	/// <param name="rotate">Mouse button used to rotate.</param>
	/// <param name="pan">Mouse button used to pan.</param>
	/// <param name="zoom">Mouse button used for drag zoom.</param>
	/// <param name="invertY">Inverts vertical rotation.</param>
	/// <param name="invertZoom">Inverts zoom direction.</param>
	/// <param name="rotateRequiresAlt">Rotate requires holding Alt.</param>
	/// <param name="panRequiresAlt">Pan requires holding Alt.</param>
	/// <param name="zoomRequiresAlt">Zoom requires holding Alt for both wheel and drag.</param>
	/// <param name="rotateSensitivity">Rotation sensitivity multiplier.</param>
	/// <param name="panSensitivity">Pan sensitivity multiplier.</param>
	/// <param name="zoomSensitivity">Zoom sensitivity multiplier.</param>
	/// <param name="moveSensitivity">Move sensitivity multiplier.</param>
	public void SetInputPreferences(
		PointerButtons rotate,
		PointerButtons pan,
		PointerButtons zoom,
		bool invertY = false,
		bool invertZoom = false,
		bool rotateRequiresAlt = false,
		bool panRequiresAlt = false,
		bool zoomRequiresAlt = false,
		float rotateSensitivity = 1.0f,
		float panSensitivity = 1.0f,
		float zoomSensitivity = 1.0f,
		float moveSensitivity = 1.0f,
		Key moveUp = Key.Q,
		Key moveDown = Key.E,
		Key moveForward = Key.W,
		Key moveBackward = Key.S,
		Key moveLeft = Key.A,
		Key moveRight = Key.D)
	{
		// Nothing is stored when called before initialization, so this has effect only once the
		// controllers exist, for example from a ViewportLoaded handler.
		if(_orbitCameraController == null || _freeLookCameraController == null)
		{
			return;
		}

		_orbitCameraController.RotateButton = rotate;
		_orbitCameraController.PanButton = pan;
		_orbitCameraController.ZoomButton = zoom;
		_orbitCameraController.RotateRequiresAlt = rotateRequiresAlt;
		_orbitCameraController.PanRequiresAlt = panRequiresAlt;
		_orbitCameraController.ZoomRequiresAlt = zoomRequiresAlt;
		_orbitCameraController.InvertRotateY = invertY;
		_orbitCameraController.InvertZoom = invertZoom;
		_orbitCameraController.MoveUp = moveUp;
		_orbitCameraController.MoveDown = moveDown;
		_orbitCameraController.MoveForward = moveForward;
		_orbitCameraController.MoveBackward = moveBackward;
		_orbitCameraController.MoveLeft = moveLeft;
		_orbitCameraController.MoveRight = moveRight;
		// Sensitivities scale fixed base speeds: a rotate sensitivity of 2 gives an orbit
		// RotateSpeed of 0.006 and a free-look LookSpeed of 0.003.
		_orbitCameraController.RotateSpeed = 0.003f * rotateSensitivity;
		_orbitCameraController.PanSpeed = 0.004f * panSensitivity;
		_orbitCameraController.ZoomDragSpeed = 0.05f * zoomSensitivity;
		_orbitCameraController.ZoomSpeed = 1.2f * zoomSensitivity;
		// Free-look reuses the rotate button, Alt requirement and Y inversion for looking around.
		_freeLookCameraController.LookButton = rotate;
		_freeLookCameraController.LookRequiresAlt = rotateRequiresAlt;
		_freeLookCameraController.InvertLookY = invertY;
		_freeLookCameraController.LookSpeed = 0.0015f * rotateSensitivity;
		_freeLookCameraController.MoveUp = moveUp;
		_freeLookCameraController.MoveDown = moveDown;
		_freeLookCameraController.MoveForward = moveForward;
		_freeLookCameraController.MoveBackward = moveBackward;
		_freeLookCameraController.MoveLeft = moveLeft;
		_freeLookCameraController.MoveRight = moveRight;
		// Move sensitivity goes through CameraSetSpeed, so it also replaces the value
		// CameraSetSpeed was last called with.
		CameraSetSpeed(moveSensitivity);
	}

	/// <summary>
	/// Invokes the <see cref="ViewportLoaded"/> event.
	/// </summary>
	private void OnViewportLoaded()
	{
		// Raised with this control as the sender.
		ViewportLoaded ?.Invoke(this);
	}

	/// <summary>
	/// Calculates the focal length of a full-frame (24mm vertical) lens that produces the specified vertical field of view.
	/// </summary>
	/// <param name="verticalFovDegrees">Vertical FoV in degrees.</param>
	/// <returns>Focal length in millimeters for a full-frame sensor (24mm).</returns>
	public static double FovToFocalLength(double verticalFovDegrees)
	{
		double verticalFovRadians = MathHelper.DegreesToRadians(verticalFovDegrees);
		// Uses a 24 mm frame height: a 90° vertical field of view gives 24 / (2 × tan 45°) = 12
		// mm.
		return 24.0 / (2.0 * Math.Tan(verticalFovRadians * 0.5));
	}

	/// <summary>
	/// Calculates the vertical field of view (in degrees) for a full-frame (24mm vertical) lens with the specified focal length.
	/// </summary>
	/// <param name="focalLengthMm">Focal length in millimeters.</param>
	/// <returns>Vertical field of view in degrees.</returns>
	public static double FocalLengthToFov(double focalLengthMm)
	{
		// Inverse of FovToFocalLength: 12 mm gives 2 × atan(24 / 24) = 90°.
		return MathHelper.RadiansToDegrees(2.0 * Math.Atan(24.0 / (2.0 * focalLengthMm)));
	}

	/// <summary>
	/// Defines the method signature for handling viewport loaded events.
	/// </summary>
	/// <param name="sender">The event sender.</param>
	public delegate void ViewportLoadedHandler(object sender);
}
#pragma warning restore CA1416
