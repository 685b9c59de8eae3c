/*
 * Runs an orbit camera around a target point, kept as Target, Distance, Yaw and Pitch. Each Update
 * picks one mouse action from the held buttons and the Alt state, applies the pointer delta, the
 * wheel notches and WASD-QE movement to these fields, and then calls UpdateSmoothing.
 * UpdateSmoothing eases a smoothed target and log-distance toward the fields and places the camera
 * from them. SetPose, SyncFromCamera and SetOrbit rebuild the fields from a pose and reset the
 * smoothers so the camera does not glide from its old state.
 */
using System;
using System.Numerics;
using System.Windows.Input;
using DalsaTec.Gaea.Helpers;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	public sealed class OrbitCameraController : ICameraController
	{
		/// <summary>
		/// Action seen on the previous Update. When the action changes, the pointer delta for that
		/// frame is dropped.
		/// </summary>
		private CameraAction LastAction = CameraAction.None;

		internal const float DefaultRotateSpeed = 0.003f;
		internal const float DefaultZoomDragSpeed = 0.05f;
		internal const float DefaultZoomSpeed = 1.2f;
		internal const float DefaultPanSpeed = 0.004f;
		internal const float DefaultMoveSpeed = 0.005f;

		public bool IsPanning
		{
			get => field;
			private set;
		}

		public PointerButtons RotateButton
		{
			get;
			set;
		} = PointerButtons.Left;

		public PointerButtons PanButton
		{
			get;
			set;
		} = PointerButtons.Middle;

		public PointerButtons ZoomButton
		{
			get;
			set;
		} = PointerButtons.Right;

		public bool RotateRequiresAlt
		{
			get;
			set;
		} = false;

		public bool PanRequiresAlt
		{
			get;
			set;
		} = false;

		public bool ZoomRequiresAlt
		{
			get;
			set;
		} = false;

		public bool InvertRotateY
		{
			get;
			set;
		} = false;

		public bool InvertZoom
		{
			get;
			set;
		} = false;

		public Key MoveUp
		{
			get;
			set;
		} = Key.Q;

		public Key MoveDown
		{
			get;
			set;
		} = Key.E;

		public Key MoveForward
		{
			get;
			set;
		} = Key.W;

		public Key MoveBackward
		{
			get;
			set;
		} = Key.S;

		public Key MoveLeft
		{
			get;
			set;
		} = Key.A;

		public Key MoveRight
		{
			get;
			set;
		} = Key.D;

		// Low = 1/4, High = 4x
		public float FastMultiplier
		{
			get;
			set;
		} = 4.0f;

		public float SlowMultiplier
		{
			get;
			set;
		} = 1.0f / 4.0f;

		public bool IsActive
		{
			get;
			set;
		} = true;

		public Vector3 Target = Vector3.Zero;
		public float Distance = 10.0f;

		public float TargetTauSeconds = 0.05f;
		public float ZoomTauSeconds = 0.05f;

		private readonly ExpSmoother3f TargetSmoother = new();
		/// <summary>
		/// Smooths the logarithm of Distance, not Distance itself, so a zoom takes the same time to
		/// settle at any scale.
		/// </summary>
		private readonly ExpSmoother1f LogDistanceSmoother = new();

		public float MinDistance = 0.1f;
		public float MaxDistance = 100_000f;

		public float MinPitch = -1.57f;
		/// <summary>
		/// Pitch runs from about straight down (-1.57) to level (0). Because Pitch is never
		/// positive, ForwardDir never points upward, and the camera, placed at target minus forward
		/// times distance, sits at or above the target.
		/// </summary>
		public float MaxPitch = -0f;

		public float RotateSpeed = 0.003f; // radians per pixel
		public float ZoomDragSpeed = 0.05f;// per pixel in zoom-drag mode
		public float ZoomSpeed = 1.2f;     // multiplicative per wheel notch
		public float PanSpeed = 0.004f;   // * Distance (world-space-ish)
		public float MoveSpeed = 0.005f;

		public float Yaw;
		public float Pitch;

		public DalsaTec.Gaea.RenderEngine.Core.SceneModel Scene
		{
			get;
			set;
		}

		public CameraAction CurrentAction
		{
			get;
			private set;
		} = CameraAction.None;

		public CameraPose GetPose(Camera camera) => new(camera.Position, camera.Yaw, camera.Pitch);

		public void SetPose(CameraPose pose, Camera camera)
		{
			Yaw = pose.Yaw;
			Pitch = Math.Clamp(pose.Pitch, MinPitch, MaxPitch);

			Distance = Math.Clamp(Distance, MinDistance, MaxDistance);
			// Keeps the current Distance and puts the target that far in front of the pose
			// position. ApplyCamera then puts the camera back at pose.Position.
			Target = pose.Position + ForwardDir() * Distance;

			LastAction = CameraAction.None;

			ResetSmoothing();
			ApplyCamera(camera, Target, Distance);
		}

		public void SyncFromCamera(Camera camera)
		{
			Yaw = camera.Yaw;
			Pitch = Math.Clamp(camera.Pitch, MinPitch, MaxPitch);

			Distance = Math.Clamp(Distance, MinDistance, MaxDistance);
			// Does the same as SetPose but leaves the camera untouched.
			Target = camera.Position + (ForwardDir() * Distance);

			LastAction = CameraAction.None;

			ResetSmoothing();
		}

		public void SetOrbit(Vector3 target, float distance, float yaw, float pitch, Camera? camera = null)
		{
			Target = target;
			Distance = Math.Clamp(distance, MinDistance, MaxDistance);
			Yaw = yaw;
			Pitch = Math.Clamp(pitch, MinPitch, MaxPitch);

			LastAction = CameraAction.None;

			ResetSmoothing();

			if (camera is not null)
			{
				ApplyCamera(camera, Target, Distance);
			}
		}

		public void ResetSmoothing()
		{
			TargetSmoother.Reset(Target);
			// The floor of 1e-6 keeps Log away from zero and negative values.
			LogDistanceSmoother.Reset(MathF.Log(MathF.Max(Distance, 1e-6f)));
		}

		public void Reset()
		{
			// Pitch -0.65 starts the camera about 37 degrees above the horizon.
			SetOrbit(Vector3.Zero, 10.0f, yaw: 0, pitch: -0.65f);
		}

		public void Update(Camera camera, InputState input, float dtSeconds, in RenderContext render)
		{
			CurrentAction = CameraAction.None;

			// The gizmo drag sets Scene.IsInteracting, which freezes camera input here. Smoothing
			// still runs so the camera settles where it was heading.
			if (!IsActive || (Scene?.IsInteracting ?? false))
			{
				LastAction = CameraAction.None;
				IsPanning = false;

				UpdateSmoothing(camera, dtSeconds);

				return;
			}

			// Check for Alt modifier
			bool cIsAltHeld = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);

			// Determine if each action should be active based on button state AND Alt requirement
			bool cRotateActive = input.IsButtonDown(RotateButton) && (cIsAltHeld == RotateRequiresAlt);
			// Priority is rotate, then pan, then zoom. Each action runs only when Alt matches its
			// flag exactly, so with a flag false, holding Alt turns that action off.
			bool cPanActive = !cRotateActive && input.IsButtonDown(PanButton) && (cIsAltHeld == PanRequiresAlt);
			bool cZoomActive = !cRotateActive && !cPanActive && input.IsButtonDown(ZoomButton) && (cIsAltHeld == ZoomRequiresAlt);

			IsPanning = cPanActive;

			CameraAction cCurrent = cRotateActive ? CameraAction.Rotate : (cPanActive ? CameraAction.Pan : (cZoomActive ? CameraAction.Zoom : CameraAction.None));

			Vector2 cDelta = input.ConsumePointerDeltaPx();

			// The first frame after a button or action change throws away the delta, so motion
			// gathered before the action began does not cause a jump.
			if (cCurrent != LastAction)
			{
				cDelta = Vector2.Zero;
			}

			LastAction = cCurrent;

			// ---- Orbit rotate (LMB drag)
			if (cRotateActive)
			{
				CurrentAction = CameraAction.Rotate;

				Yaw += (cDelta.X * RotateSpeed);

				float cPitchDelta = InvertRotateY ? cDelta.Y : -cDelta.Y;
				// With RotateSpeed 0.003, a 100 px drag turns the camera by 0.3 rad. Dragging down
				// (+Y) lowers pitch unless InvertRotateY is set.
				Pitch = Clamp(Pitch + cPitchDelta * RotateSpeed, MinPitch, MaxPitch);
			}
			// ---- Pan (MMB drag) : translate target in camera plane
			else if (cPanActive)
			{
				CurrentAction = CameraAction.Pan;

				// A pan moves the camera straight to the new target, with no smoothing lag.
				Pan(cDelta);

				// user-driven: kill panning smoothing lag
				TargetSmoother.Reset(Target);
			}
			// ---- Zoom-by-drag (RMB drag): drag up/down to zoom (multiplicative per pixel)
			else if (cZoomActive)
			{
				CurrentAction = CameraAction.Zoom;

				float cYPx = cDelta.Y * ZoomDragSpeed; // scale into "notches"

				// positive => zoom-out (distance increases)
				float cZoomFactorDrag = MathF.Pow(ZoomSpeed, cYPx);

				// Example: a 20 px drag down gives 20 * 0.05 = 1 notch, so Distance goes from 10
				// to 10 * 1.2 = 12.
				Distance = Clamp(Distance * cZoomFactorDrag, MinDistance, MaxDistance);
			}

			// ---- Zoom (mouse wheel)
			float cWheelNotches = input.ConsumeWheelDelta();

			if (cWheelNotches != 0)
			{
				CurrentAction = CameraAction.Zoom;

				// Positive Z-value means zoom-in (distance decreases)
				float cZoomFactor = MathF.Pow(ZoomSpeed, InvertZoom ? cWheelNotches : -cWheelNotches);

				// Example: one notch with InvertZoom off gives 1.2^-1 ≈ 0.833, so Distance goes
				// from 10 to about 8.33.
				Distance = Clamp(Distance * cZoomFactor, MinDistance, MaxDistance);
			}

			// ---- Movement (WASD-QE)

			float cMoveMultiplier = 1.0f;

			if (((input.Modifiers & Modifiers.Shift) != 0))
			{
				cMoveMultiplier *= FastMultiplier;
			}

			if (((input.Modifiers & Modifiers.Ctrl) != 0))
			{
				cMoveMultiplier *= SlowMultiplier;
			}

			// Speed scales with Distance and with time. At 60 fps and Distance 10 it is 0.005 * 10
			// * (1/60) * 120 = 0.1 per frame. Shift makes it 0.4, and Shift with Ctrl gives 0.1
			// again.
			var cMoveSpeed = MoveSpeed * Distance * MathF.Max(0, dtSeconds) * 120.0f * cMoveMultiplier;

			if (input.IsKeyDown(MoveForward))
			{
				Target += ForwardFlatDir() * cMoveSpeed;
			}

			if (input.IsKeyDown(MoveBackward))
			{
				Target -= ForwardFlatDir() * cMoveSpeed;
			}

			if (input.IsKeyDown(MoveLeft))
			{
				Target -= RightFlatDir() * cMoveSpeed;
			}

			if (input.IsKeyDown(MoveRight))
			{
				Target += RightFlatDir() * cMoveSpeed;
			}

			if (input.IsKeyDown(MoveUp))
			{
				Target += Vector3.UnitZ * cMoveSpeed;
			}

			if (input.IsKeyDown(MoveDown))
			{
				if (Target.Z != 0)
				{
					Target -= Vector3.UnitZ * cMoveSpeed;
					// The target is kept at Z >= 0.
					Target.Z = Math.Max(0, Target.Z);
				}
			}

			bool cIsPlanarMotion = input.IsKeyDown(MoveForward) || input.IsKeyDown(MoveBackward) || input.IsKeyDown(MoveLeft) || input.IsKeyDown(MoveRight);
			bool cIsVerticalMotion = input.IsKeyDown(MoveUp) || input.IsKeyDown(MoveDown);

			// Mouse and wheel actions take priority over keys for CurrentAction. Vertical movement
			// wins over planar movement.
			if (CurrentAction == CameraAction.None)
			{
				if (cIsVerticalMotion)
				{
					CurrentAction = CameraAction.MoveVertical;
				}
				else if (cIsPlanarMotion)
				{
					CurrentAction = CameraAction.Move;
				}
			}

			UpdateSmoothing(camera, dtSeconds);
		}

		private void UpdateSmoothing(Camera camera, float dtSeconds)
		{
			// --- smooth target
			TargetSmoother.TauSeconds = TargetTauSeconds;
			// The smoothers move toward Target and Distance. The camera is placed only from the
			// smoothed values, never from the raw ones.
			var cSmoothedTarget = TargetSmoother.Update(Target, dtSeconds);

			// --- smooth distance in log-space (so zoom is smooth + perceptually even)
			float cDistLog = MathF.Log(MathF.Max(Distance, 1e-6f));

			LogDistanceSmoother.TauSeconds = ZoomTauSeconds;
			var cSmoothedDistLog = LogDistanceSmoother.Update(cDistLog, dtSeconds);

			// Example: while zooming from 10 to 100, the halfway point in log space is about 31.6,
			// not 55.
			float cSmoothedDistance = MathF.Exp(cSmoothedDistLog);

			// Optional safety: keep within min/max (esp. if you still clamp elsewhere)
			cSmoothedDistance = Clamp(cSmoothedDistance, MinDistance, MaxDistance);

			// Clamping again after Exp keeps the smoothed distance within MinDistance and
			// MaxDistance.
			ApplyCamera(camera, cSmoothedTarget, cSmoothedDistance);
		}

		private void Pan(Vector2 deltaPx)
		{
			// Translate target in camera plane.
			var cForward = ForwardFlatDir();
			var cRight = RightFlatDir();

			// Scale with distance so it feels consistent at different zoom levels.
			float cPanScale = PanSpeed * Distance;

			// Mouse right (+X) should move the scene right => camera moves left => target moves -right.
			// Mouse down (+Y) should move the scene down => camera moves up => target moves +forward.
			Vector3 cPanDelta =
			(
				(-cRight * deltaPx.X) +
				(+cForward * deltaPx.Y)
			) * cPanScale;

			// Example: PanSpeed 0.004 at Distance 10 moves the target 0.04 units per pixel of
			// drag.
			Target += cPanDelta;
		}

		// Place the camera behind the target along the orbit direction and look at it
		private void ApplyCamera(Camera camera, Vector3 target, float distance)
		{
			var cForward = ForwardDir();

			// Stepping back from the target along the orbit direction puts the camera distance
			// units away from it, on the opposite side from where it looks.
			camera.Position = target - cForward * distance;
			camera.LookAt(target);
		}

		// Raw forward direction from pitch+yaw
		private Vector3 ForwardDir()
		{
			float cYawCos = MathF.Cos(Yaw);
			float cYawSin = MathF.Sin(Yaw);

			float cPitchCos = MathF.Cos(Pitch);
			float cPitchSin = MathF.Sin(Pitch);

			// yaw about Z (planar rotation), pitch about X
			return Vector3.Normalize(new Vector3
			(
				cYawSin * cPitchCos,
				-cYawCos * cPitchCos,
				cPitchSin
			));
		}

		// Planar forward ignoring pitch (for camera-relative panning in XY)
		// IMPORTANT: do NOT use (pitch-corrected) ForwardDir() here, or panning will drift vertically when pitch != 0.
		private Vector3 ForwardFlatDir()
		{
			float cYawCos = MathF.Cos(Yaw);
			float cYawSin = MathF.Sin(Yaw);

			// Always a unit vector in the XY plane, so the result needs no normalization.
			return new Vector3(cYawSin, -cYawCos, 0);
		}

		// Planar right = forward x up
		private Vector3 RightFlatDir()
		{
			var cForward = ForwardFlatDir();

			return Vector3.Normalize(Vector3.Cross(cForward, Camera.WorldUp));
		}

		private static float Clamp(float cValue, float cMin, float cMax)
		{
			if (cValue < cMin)
			{
				return cMin;
			}

			if (cValue > cMax)
			{
				return cMax;
			}

			return cValue;
		}
	}
}
