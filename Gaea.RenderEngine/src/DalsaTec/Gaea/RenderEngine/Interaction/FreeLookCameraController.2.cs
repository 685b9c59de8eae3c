using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.Helpers;

namespace DalsaTec.Gaea.RenderEngine.Interaction
{
	/// <summary>
	/// Basic Hammer-style flycam:
	/// - right mouse drag rotates
	/// - W/A/S/D moves, Q/E moves down/up
	/// - camera position is smoothed
	/// </summary>
	public sealed class FreeLookCameraController : ICameraController
	{
		/// <summary>
		/// Yaw is never wrapped and grows without bound as the user keeps turning.
		/// </summary>
		public float Yaw;
		public float Pitch;

		internal const float DefaultLookSpeed = 0.0015f;
		internal const float DefaultMoveSpeed = 3.45f;
		public Vector3 Position;
		private bool _lookRequiresAlt;
		private bool _invertLookY;
		public SceneModel? Scene;
		private CameraAction _currentAction;
		/// <summary>
		/// Set once the camera comes within 0.1 above eye height while following the terrain;
		/// MoveUp, MoveDown or turning follow off clears it.
		/// </summary>
		private bool _groundLocked;

		/// <summary>
		/// Requires Alt to be held for look rotation.
		/// </summary>
		public bool LookRequiresAlt { get => _lookRequiresAlt; set => _lookRequiresAlt = value; }

		/// <summary>
		/// Inverts vertical look input.
		/// </summary>
		public bool InvertLookY { get => _invertLookY; set => _invertLookY = value; }

		public bool IsActive { get => _isActive; set => _isActive = value; }

		public Key MoveUp { get => _moveUpKey; set => _moveUpKey = value; }

		public Key MoveDown { get => _moveDownKey; set => _moveDownKey = value; }

		public Key MoveForward { get => _moveForwardKey; set => _moveForwardKey = value; }

		public Key MoveBackward { get => _moveBackwardKey; set => _moveBackwardKey = value; }

		public Key MoveLeft { get => _moveLeftKey; set => _moveLeftKey = value; }

		public Key MoveRight { get => _moveRightKey; set => _moveRightKey = value; }

		/// <summary>
		/// Gets or sets whether the camera follows terrain height.
		/// </summary>
		public bool FollowTerrain { get => _followTerrain; set => _followTerrain = value; }

		/// <summary>
		/// Current camera action (orbit/pan/zoom etc) for HUD/cursor purposes.
		/// </summary>
		public CameraAction CurrentAction { get => _currentAction; private set => _currentAction = value; }

		/// <summary>
		/// Gets or sets the eye height above terrain for terrain following.
		/// </summary>
		public float EyeHeight { get => altitude; set => altitude = MathF.Max(0.0f, value); }

		/// <summary>
		/// Snaps the current position onto terrain (if available) and resets smoothing.
		/// </summary>
		public void SnapToTerrain()
		{
			var terrain = Scene?.Terrain;

			if (terrain is null)
				return;

			Vector3 hit = terrain.ProjectToTerrain(Position);

			// Only Z changes; the smoother is reset so the camera jumps to the new height instead
			// of easing toward it.
			Position = new Vector3(Position.X, Position.Y, hit.Z + EyeHeight);
			_smoother.Reset(Position);
		}

		/// <summary>
		/// Enables terrain following and optionally snaps.
		/// </summary>
		/// <param name="snap">True to snap immediately to the terrain surface.</param>
		public void EnableTerrainFollowing(bool snap = true)
		{
			FollowTerrain = true;

			if (snap)
			{
				SnapToTerrain();
			}
		}

		/// <summary>
		/// Disables terrain following and leaves the current position unchanged.
		/// </summary>
		public void DisableTerrainFollowing()
		{
			FollowTerrain = false;
		}

		/// <summary>
		/// Clamps position to terrain if currently below it.
		/// </summary>
		public void SnapToTerrainIfBelow()
		{
			var terrain = Scene?.Terrain;
			if (terrain is null)
				return;

			Vector3 hit = terrain.ProjectToTerrain(Position);
			float targetZ = hit.Z + EyeHeight;

			// Only moves the camera up; a camera already above terrain plus eye height is left
			// where it is.
			if (Position.Z < targetZ)
			{
				Position.Z = targetZ;
				_smoother.Reset(Position);
			}
		}

		public CameraPose GetPose(Camera camera)
		{
			return new CameraPose(camera.Position, camera.Yaw, camera.Pitch);
		}

		public void SetPose(CameraPose pose, Camera camera)
		{
			// Controller owned state
			Position = pose.Position;
			Yaw = pose.Yaw;
			// Pitch is clamped here, while yaw is applied unchanged.
			Pitch = Math.Clamp(pose.Pitch, MinPitch, MaxPitch);

			_groundLocked = false;

			// Resetting the smoother keeps the next Update from easing back from the old position.
			ResetSmoothing();

			// Sync render-owned camera immediately (minimal transient).
			camera.Position = Position;
			camera.SetYawPitch(Yaw, Pitch);
		}

		/// <summary>
		/// Call this after you hard-set camera position/orientation (e.g. "Reset View").
		/// Makes the smoother snap to the new target instead of easing from the old one.
		/// </summary>
		public void ResetSmoothing()
		{
			_smoother.Reset(Position);
		}

		/// <summary>
		/// Resets to origin with a fixed pitch/yaw.
		/// </summary>
		public void Reset()
		{
			Position = Vector3.Zero;
			Yaw = 0.0f;
			// Reset does not touch the render camera; the next Update applies this pose.
			Pitch = -0.65f;
			_groundLocked = false;
			ResetSmoothing();
		}

		/// <summary>
		/// Update the camera controller and set the resulting view on the provided camera.
		/// </summary>
		/// <param name="camera">Camera to update.</param>
		/// <param name="input">Input snapshot.</param>
		/// <param name="dtSeconds">Delta time in seconds.</param>
		/// <param name="render">Render context.</param>
		public void Update(
			Camera camera,
			InputState input,
			float dtSeconds,
			in RenderContext render)
		{
			// Look and movement are skipped while inactive or while the scene reports an
			// interaction in progress, but smoothing still runs below.
			bool isInSceneOperation = IsActive && (Scene is null || !Scene.IsInteracting);

			CurrentAction = CameraAction.None;

			// Look (right drag), ignore when UI owns pointer.
			if (isInSceneOperation && input.IsButtonDown(LookButton) && (!LookRequiresAlt || input.IsKeyDown(Key.Alt)))
			{
				CurrentAction = CameraAction.Rotate;

				// Consuming the delta stops the same mouse motion from being applied twice within
				// one snapshot.
				Vector2 delta = input.ConsumePointerDeltaPx();

				Yaw += delta.X * LookSpeed;
				Pitch += (InvertLookY ? delta.Y : -delta.Y) * LookSpeed;

				// Limits of ±1.55 rad stay short of ±π/2, so forward never lines up with the world
				// up axis.
				Pitch = Clamp(Pitch, MinPitch, MaxPitch);
			}

			// Update viewpoint BEFORE building move direction.
			camera.SetYawPitch(Yaw, Pitch);

			// Movement.
			if (isInSceneOperation)
			{
				// Height above terrain drives speed scaling.
				var terrain = Scene?.Terrain;
				// Without terrain the ground is taken as Z = 0.
				float terrainZ = terrain?.ProjectToTerrain(Position).Z ?? 0.0f;
				float heightAgl = Position.Z - terrainZ;

				// Make the reference height explicit and guaranteed non-zero.
				float refHeight = MathF.Max(EyeHeight, 0.01f);

				// At or below the reference height the scale is 1; above it grows as (height / reference)^exponent.
				float heightClamped = MathF.Max(heightAgl, refHeight);
				// For example, 10 units above ground with eye height 1.7 and exponent 0.65 gives
				// (10/1.7)^0.65, about 3.16 times MoveSpeed.
				float heightScale = MathF.Pow(heightClamped / refHeight, MathF.Max(0.0f, AltitudeSpeedExponent));

				// The clamp is applied before the Shift and Ctrl multipliers, so they can push
				// speed outside 1 to 5000.
				float speed = Math.Clamp(MoveSpeed * heightScale, MinMoveSpeed, MaxMoveSpeed);

				if ((input.Modifiers & Modifiers.Shift) != 0)
					speed *= FastMultiplier;

				if ((input.Modifiers & Modifiers.Ctrl) != 0)
					speed *= SlowMultiplier;

				bool lFollow = FollowTerrain;

				Vector3 move = Vector3.Zero;
				if (input.IsKeyDown(MoveForward))
					move += Vector3.UnitY;

				if (input.IsKeyDown(MoveBackward))
					move -= Vector3.UnitY;

				if (input.IsKeyDown(MoveRight))
					move += Vector3.UnitX;

				if (input.IsKeyDown(MoveLeft))
					move -= Vector3.UnitX;

				if (input.IsKeyDown(MoveUp))
				{
					move += Vector3.UnitZ;
					// Vertical input turns following off for this frame only, so the Z tracking
					// below must not overwrite the move.
					lFollow = false;
				}

				if (input.IsKeyDown(MoveDown))
				{
					move -= Vector3.UnitZ;
					lFollow = false;
				}

				// Choose an action based on what kind of motion is being applied this frame.
				bool linHasPlanarMove = (move.X != 0.0f || move.Y != 0.0f);
				bool linHasVerticalMove = (move.Z != 0.0f);

				// The action is only chosen from None; it is reset at the start of each Update.
				if (CurrentAction == CameraAction.None)
				{
					if (linHasVerticalMove)
					{
						CurrentAction = CameraAction.MoveVertical;
					}
					else if (linHasPlanarMove)
					{
						CurrentAction = CameraAction.Move;
					}
				}

				// Track whether we are grounded while following terrain.
				if (!FollowTerrain || !lFollow)
				{
					_groundLocked = false;
				}
				else if (!_groundLocked && heightAgl <= refHeight + 0.10f)
				{
					_groundLocked = true;
				}

				if (move.LengthSquared() > 1e-12f)
				{
					// Normalizing stops diagonal input from moving faster than straight input.
					move = Vector3.Normalize(move);

					// Forward is camera-forward flattened in XY for "planar" vs vertical feel
					Vector3 forward = camera.Forward;
					forward.Z = 0.0f;
					// When looking straight up or down, flattened forward is near zero and is left
					// unnormalized.
					if (forward.LengthSquared() > 1e-8f)
						forward = Vector3.Normalize(forward);

					Vector3 worldMove =
						(Vector3.Normalize(Vector3.Cross(Camera.WorldUp, forward)) * move.X +
						 forward * move.Y +
						 Camera.WorldUp * move.Z) * (speed * dtSeconds);

					Position += worldMove;
				}

				// Track terrain while in follow mode.
				if (lFollow)
				{
					if (Scene?.Terrain is not null)
					{
						Vector3 terrainHit = Scene.Terrain.ProjectToTerrain(Position);
						Position.Z = terrainHit.Z + EyeHeight;
					}
				}

				// The position is smoothed once, below.
				camera.SetYawPitch(Yaw, Pitch);
			}

			// Update viewpoint
			_smoother.TauSeconds = PositionTauSeconds;
			// Negative frame times are treated as zero.
			camera.Position = _smoother.Update(Position, MathF.Max(0.0f, dtSeconds));
		}

		void ICameraController.Update2(Camera camera, InputState input, float dtSeconds, in RenderContext render)
		{
			Update(camera, input, dtSeconds, in render);
		}

		private static float Clamp(float v, float lo, float hi)
		{
			return Math.Clamp(v, lo, hi);
		}

		public float MinPitch = -1.55f; // radians
		public float MaxPitch = 1.55f; // radians

		public float LookSpeed = DefaultLookSpeed; // rad per pixel
		public float MoveSpeed = DefaultMoveSpeed; // this number is used to establish base translation speed.
		public float FastMultiplier = 4.0f;
		public float SlowMultiplier = 0.25f;

		public float MinMoveSpeed = 1.0f;
		public float MaxMoveSpeed = 5000.0f;
		// Multiplies ground speed based on current height above terrain.
		// 0 = constant speed, 1 = linear with agl, ~0.65 = nice "ground-match" feel.
		public float AltitudeSpeedExponent = 0.65f;
		/// <summary>
		/// Read into the smoother every frame, so changes apply right away.
		/// </summary>
		public float PositionTauSeconds = 0.05f; // small is snappy, 0.12 is smooth.
		public PointerButtons LookButton = PointerButtons.Right;

		private bool _isActive = true;
		private Key _moveUpKey = Key.E;
		private Key _moveDownKey = Key.Q;
		private Key _moveForwardKey = Key.W;
		private Key _moveBackwardKey = Key.S;
		private Key _moveLeftKey = Key.A;
		private Key _moveRightKey = Key.D;
		public float altitude = 1.7f;
		private bool _followTerrain = true;

		private readonly ExpSmoother3f _smoother = new ExpSmoother3f();
	}
}
