using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Helpers;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Interaction;
using DalsaTec.Gaea.RenderEngine.Rendering;

namespace Gaea.Tests.Render;

public class RenderTests
{
    // The OpenGL calls go to the OpenTK stand-in, so the device's own math runs without a GPU.
    private static RenderContext Context(Camera camera, OpenTKRenderDevice device = null)
    {
        var viewport = new ViewportState();
        viewport.SetSize(800, 600);
        return new RenderContext(device ?? new OpenTKRenderDevice(), camera, ViewportType.View3D, viewport, new LightingSettings(), new ContourSettings());
    }

    private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-2f) =>
        Assert.True(Vector3.Distance(expected, actual) < tolerance, $"{expected} != {actual}");

    [Fact]
    public void OrbitPoseHandsOverToFreeLookAndBack()
    {
        var target = new Vector3(100, 200, 0);
        var orbitCamera = new Camera();
        var orbit = new OrbitCameraController();
        orbit.SetOrbit(target, 4000f, 0.8f, -0.65f, orbitCamera);

        Assert.Equal(4000f, Vector3.Distance(orbitCamera.Position, target), 1f);
        Assert.Equal(0.8f, orbitCamera.Yaw, 3);
        Assert.Equal(-0.65f, orbitCamera.Pitch, 3);

        var freeCamera = new Camera();
        var freeLook = new FreeLookCameraController();
        freeLook.SetPose(orbit.GetPose(orbitCamera), freeCamera);
        AssertNear(orbitCamera.Position, freeCamera.Position);

        var back = new OrbitCameraController { Distance = 4000f };
        back.SetPose(freeLook.GetPose(freeCamera), new Camera());
        AssertNear(target, back.Target, 1f);
    }

    [Fact]
    public void FreeLookLooksWithTheButtonAndFliesForwardOnW()
    {
        var camera = new Camera();
        var freeLook = new FreeLookCameraController();
        freeLook.SetPose(new CameraPose(new Vector3(0, 0, 100), 0f, 0f), camera);
        var input = new InputState();
        var rc = Context(camera);

        input.Apply(new PointerEvent(PointerEventType.Move, 0, Vector2.Zero, new Vector2(100, 0), 0, PointerButtons.Right, Modifiers.None));
        freeLook.Update(camera, input, 0f, rc);
        Assert.Equal(0.15f, freeLook.Yaw, 4);
        Assert.Equal(CameraAction.Rotate, freeLook.CurrentAction);

        freeLook.Yaw = 0f;
        input.Apply(new PointerEvent(PointerEventType.Up, 0, Vector2.Zero, Vector2.Zero, 0, PointerButtons.None, Modifiers.None));
        input.Apply(new KeyEvent(KeyEventType.Down, Key.W, Modifiers.None));
        freeLook.Update(camera, input, 0.5f, rc);

        // Yaw 0 faces -Y; no terrain, so the height stays and speed follows the altitude above Z = 0.
        Assert.True(freeLook.Position.Y < -10f, freeLook.Position.ToString());
        Assert.Equal(0f, freeLook.Position.X, 3);
        Assert.Equal(100f, freeLook.Position.Z, 3);
        Assert.Equal(CameraAction.Move, freeLook.CurrentAction);
    }

    [Fact]
    public void OrthoPansWithTheDragAndZoomsByWheelNotches()
    {
        var camera = new Camera { OrthoHeight = 6000f };
        var ortho = new OrthoCameraController();
        var input = new InputState();

        input.Apply(new PointerEvent(PointerEventType.Move, 0, Vector2.Zero, new Vector2(5, 0), 0, PointerButtons.Middle, Modifiers.None));
        ortho.Update(camera, input, 0f, Context(camera));
        Assert.Equal(new Vector2(-50, 0), ortho.CenterXY);
        AssertNear(new Vector3(-50, 0, ortho.Height), camera.Position);

        input.Apply(new PointerEvent(PointerEventType.Wheel, 0, Vector2.Zero, Vector2.Zero, 1, PointerButtons.None, Modifiers.None));
        ortho.Update(camera, input, 0f, Context(camera));
        Assert.Equal(5000f, camera.OrthoHeight, 1);
    }

    [Fact]
    public void ScreenPointWithItsDepthUnprojectsToTheWorldPoint()
    {
        var camera = new Camera { NearClip = 100f };
        new OrbitCameraController().SetOrbit(Vector3.Zero, 4000f, 0.8f, -0.65f, camera);
        var rc = Context(camera);
        var world = new Vector3(300, -200, 50);

        Vector2 screen = Geometry.WorldToScreen(rc, world);
        Assert.True(rc.Device.TryProjectToDepth01(rc, world, out float depth01));
        Assert.True(rc.Device.TryUnprojectFromDepth01(rc, screen, depth01, out Vector3 back));
        AssertNear(world, back, 0.5f);
        // The stand-in GL keeps the scene depth at the far plane, which reads as no terrain hit.
        rc.Device.UpdateSceneDepthCache(rc);
        Assert.False(Geometry.TryGetTerrainPoint(rc, screen, out _));
    }

    [Fact]
    public void GridMeshFromAHeightmapHasTwoTrianglesPerCell()
    {
        var device = new OpenTKRenderDevice();
        Assert.Equal(63 * 31 * 6, ((GridMesh)device.CreateGridMesh(new Resolution(64, 32))).IndexCount);
        Assert.Equal(6, ((GridMesh)device.CreateGridMesh(new Resolution(1, 1))).IndexCount);
    }

    [Fact]
    public void ExpSmootherStartsAtTheFirstValueThenEasesByTau()
    {
        var smoother = new ExpSmoother3f { TauSeconds = 1f };
        Assert.Equal(Vector3.Zero, smoother.Update(Vector3.Zero, 1f));
        Assert.Equal(1f - MathF.Exp(-1f), smoother.Update(Vector3.One, 1f).X, 5);
    }

    [Fact]
    public void ShaderIncludesResolveFromEmbeddedResources()
    {
        Assert.Equal(string.Empty, ShaderIncludeResolver.Resolve("./BasicTerrainGrid.vert"));
        Assert.Contains("escapes", Assert.Throws<InvalidOperationException>(() => ShaderIncludeResolver.Resolve("../x.vert")).Message);
        Assert.Contains("Gaea.Viewport.Shaders.Grid.grid.vert",
            Assert.Throws<InvalidOperationException>(() => ShaderIncluder.ExpandIncludes("Grid/grid.vert")).Message);
    }

    [Fact]
    public void RemovedPickableObjectIsNoLongerPicked()
    {
        var scene = new SceneModel();
        var grid = scene.AddObject(new GridObject("grid") { IsPickable = true });
        Assert.True(scene.TryGetPickable(grid.Id, out _));

        scene.RemoveObject(grid);
        Assert.False(scene.TryGetPickable(grid.Id, out _));
    }

    [Fact]
    public void FreeLookStrafesTowardTheCameraRightOnD()
    {
        var camera = new Camera();
        var freeLook = new FreeLookCameraController();
        freeLook.SetPose(new CameraPose(new Vector3(0, 0, 100), 0f, 0f), camera);
        var input = new InputState();
        input.Apply(new KeyEvent(KeyEventType.Down, Key.D, Modifiers.None));

        freeLook.Update(camera, input, 0.5f, Context(camera));

        // Yaw 0 faces -Y, so the camera's right is -X.
        AssertNear(new Vector3(-1, 0, 0), camera.Right);
        Assert.True(freeLook.Position.X < -10f, freeLook.Position.ToString());
        Assert.Equal(0f, freeLook.Position.Y, 3);
    }

    [Fact]
    public void FreeLookSmoothsThePositionOncePerFrame()
    {
        var camera = new Camera();
        var freeLook = new FreeLookCameraController { PositionTauSeconds = 1f };
        freeLook.SetPose(new CameraPose(new Vector3(0, 0, 100), 0f, 0f), camera);
        var input = new InputState();
        input.Apply(new KeyEvent(KeyEventType.Down, Key.W, Modifiers.None));

        freeLook.Update(camera, input, 0.5f, Context(camera));

        // One step with dt 0.5 and tau 1 covers 1 - e^-0.5 of the way to the target.
        Assert.Equal(1f - MathF.Exp(-0.5f), camera.Position.Y / freeLook.Position.Y, 3);
    }

    [Fact]
    public void PointerMovesAndWheelWithinAFrameAddUp()
    {
        var input = new InputState();
        input.Apply(new PointerEvent(PointerEventType.Move, 0, Vector2.Zero, new Vector2(3, 1), 0, PointerButtons.Right, Modifiers.None));
        input.Apply(new PointerEvent(PointerEventType.Wheel, 0, Vector2.Zero, Vector2.Zero, 1, PointerButtons.Right, Modifiers.None));
        input.Apply(new PointerEvent(PointerEventType.Move, 0, Vector2.Zero, new Vector2(4, -2), 0, PointerButtons.Right, Modifiers.None));

        Assert.Equal(new Vector2(7, -1), input.ConsumePointerDeltaPx());
        Assert.Equal(1f, input.ConsumeWheelDelta());
    }

    // In the pick pass a ribbon writes the pick id, as the other renderers do, not its tint.
    [Fact]
    public void ARibbonDrawnWhilePickingSetsThePickId()
    {
        var device = new OpenTKRenderDevice();
        var ctx = new DrawContext(Context(new Camera(), device));
        ctx.BeginPicking(7);
        device.DrawPolyline(ctx, Matrix4x4.Identity, new[] { Vector3.Zero, Vector3.UnitX }, 2f, Vector4.One, false);

        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var ribbon = typeof(OpenTKRenderDevice).GetField("_polyline", flags)!.GetValue(device);
        var shaders = (PickingShaderPair)typeof(RibbonRenderer).GetField("_shaders", flags)!.GetValue(ribbon)!;
        // The program looks up each uniform it is given once, so its cache names what was set.
        var set = (Dictionary<string, int>)typeof(GlShaderProgram).GetField("_uniformLocations", flags)!.GetValue(shaders.PickingProgram)!;
        Assert.Contains("_pickId", set.Keys);
        Assert.DoesNotContain("_tintColor", set.Keys);
    }
}
