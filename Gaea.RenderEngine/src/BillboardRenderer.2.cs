/*
 * Draws one textured, camera-facing quad per call, or writes the context's pick ID instead of
 * tinted color when the context is picking. The constructor builds a shared 2x2 grid mesh and a
 * draw/pick program pair with a common vertex stage. DrawBillboard derives the quad's right and up
 * axes from the camera, binds the chosen program and sends position, axes, size, texture and tint
 * or pick ID as uniforms. Because the mesh carries no placement, one mesh serves every billboard.
 */
using System.Numerics;
using DalsaTec.Gaea.RenderEngine.Backends;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using Texture2D = DalsaTec.Gaea.RenderEngine.Rendering.Texture2D;

internal sealed class BillboardRenderer : System.IDisposable
{
    private readonly OpenTKRenderDevice device;
    private readonly PickingShaderSet shaders;
    private readonly DalsaTec.Gaea.RenderEngine.Rendering.Mesh quadMesh;

    public BillboardRenderer(OpenTKRenderDevice device)
    {
        this.device = device;
        string vertexSource = ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.PassThrough.hlsl");
        ShaderProgram drawProgram = device.CreateProgram(vertexSource, ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Billboard.PS.hlsl"));
        ShaderProgram pickProgram = device.CreateProgram(vertexSource, ShaderIncluder.ExpandIncludes("Gaea.RenderEngine.Shaders.Billboard.Pick.PS.hlsl"));
        this.shaders = new PickingShaderSet(drawProgram, pickProgram);
        // A 2x2 grid is the smallest GridMesh accepts and gives a single quad of four vertices and
        // six indices.
        this.quadMesh = device.CreateGridMesh(new global::DalsaTec.Gaea.Engine.Resolution(2, 2));
    }

    public void DrawBillboard(DrawContext context, in Vector3 position, float width, float height, Texture2D texture, BillboardMode mode, in Vector4 tint)
    {
        ComputeBasis(context, in position, mode, out Vector3 right, out Vector3 up);

        // The setters below act on this program, so it is bound before any of them.
        ShaderProgram program = shaders.SelectShader(context);
        program.Bind();

        // Sent under the LocalToClipMatrix name with no local transform, since placement comes
        // from WorldPosition, QuadRight and QuadUp.
        Matrix4x4 worldToClip = context.WorldToClip();
        program.SetUniform("LocalToClipMatrix", in worldToClip);
        program.SetUniform("WorldPosition", in position);
        program.SetUniform("QuadRight", in right);
        program.SetUniform("QuadUp", in up);
        var size = new Vector2(width, height);
        program.SetUniform("QuadSize", in size);
        program.SetTexture("tAlbedo", 0, texture);

        // Only one of PickID and Tint is set, depending on the pass.
        if (context.IsPicking)
        {
            uint pickId = context.PickId;
            program.SetUniform("PickID", pickId);
        }
        else
        {
            program.SetUniform("Tint", in tint);
        }

        context.DrawMesh(program, quadMesh);
    }

    /// <summary>
    /// Derives the quad's world-space basis from the camera. Spherical keeps full facing toward the
    /// camera; Cylindrical locks the up axis to world-up and yaws the plane toward the camera.
    /// </summary>
    private static void ComputeBasis(DrawContext context, in Vector3 position, BillboardMode mode, out Vector3 right, out Vector3 up)
    {
        Camera camera = context.Camera;
        if (mode == BillboardMode.Cylindrical)
        {
            Vector3 toCamera = camera.Position - position;
            toCamera.Z = 0f;
            // When the camera is nearly straight above or below the billboard, the flattened
            // vector's squared length is under 1e-8 (length under 1e-4), so the reversed camera
            // forward is used instead.
            if (toCamera.LengthSquared() < 1e-8f)
            {
                toCamera = -camera.Forward;
            }

            toCamera = Vector3.Normalize(toCamera);
            up = Camera.WorldUp;
            right = Vector3.Cross(up, toCamera);
            // If that direction is parallel to world up, the cross product is near zero and the
            // camera's right axis is used as is.
            right = right.LengthSquared() < 1e-8f ? camera.Right : Vector3.Normalize(right);
            return;
        }

        Vector3 direction = camera.Position - position;
        // A camera at the billboard's own position gives no direction, so the camera's axes are
        // used unchanged.
        if (direction.LengthSquared() < 1e-8f)
        {
            right = camera.Right;
            up = camera.Up;
            return;
        }

        direction = Vector3.Normalize(direction);
        right = Vector3.Cross(Camera.WorldUp, direction);
        if (right.LengthSquared() < 1e-8f)
        {
            // Camera staring straight down/up the world-Z axis; fall back to screen-space right.
            right = camera.Right;
        }
        else
        {
            right = Vector3.Normalize(right);
        }

        // Normalizing matters after the fallback, where camera.Right need not be perpendicular to
        // direction.
        up = Vector3.Normalize(Vector3.Cross(direction, right));
    }

    public void Dispose()
    {
        this.shaders.Dispose();
        this.quadMesh.Dispose();
    }
}
