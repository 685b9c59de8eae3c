/*
 * Implements the engine's render device on OpenGL through OpenTK, with GlTexture2D as its texture
 * type. A frame opens with BeginFrame, which sets default depth, cull and blend state. Scene
 * drawing then goes into an offscreen target between BeginSceneTarget and EndSceneTarget, and
 * EndSceneTarget runs the enabled post effects into the framebuffer that was bound when the scene
 * began. Billboard, ribbon, polygon, pick and depth helpers are created lazily on first use and
 * kept for later calls. Projection, unprojection and screen mapping all go through one
 * world-to-clip matrix in System.Numerics row-vector layout, with screen pixels measured from the
 * top-left corner.
 */
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;
using DalsaTec.Gaea.RenderEngine.Backends;
using System.Numerics;

namespace DalsaTec.Gaea.RenderEngine.Backends
{
    public sealed class OpenTKRenderDevice : RenderDevice
    {
        /// <summary>
        /// Row-vector remap sent through between view and projection: (x, y, z) becomes (-x, z,
        /// -y). Its determinant is -1, so it also flips handedness.
        /// </summary>
        private static readonly Matrix4x4 AxisRemap = new(
            -1, 0, 0, 0,
            0, 0, -1, 0,
            0, 1, 0, 0,
            0, 0, 0, 1);

        /// <summary>
        /// Ordered chain; EndSceneTarget runs the enabled entries in list order, so order here is
        /// the order of effects on screen.
        /// </summary>
        private readonly List<IGlPostProcessEffect> _postEffects = new();
        private readonly FullscreenTriangle _fullscreenTriangle = new();

        // Billboards
        private BillboardRenderer? _billboard;

        // Polyline
        private RibbonRenderer? _polyline;

        // Picking
        private PickBuffer? _pick;

        // Scene depth (range depth for snapping) cached FBO
        private DepthBuffer? _sceneDepth;
        /// <summary>
        /// Viewport size at the last depth copy; a change forces a fresh copy.
        /// </summary>
        private int _sdW;
        private int _sdH;
        /// <summary>
        /// Starts true so the first UpdateSceneDepthCache always copies.
        /// </summary>
        private bool _sdDirty = true;
        /// <summary>
        /// Camera and viewport revisions seen at the last copy; -1 means none seen yet.
        /// </summary>
        private int _sdViewRev = -1;
        private int _sdVpRev = -1;

        // PolygonFill
        private PolygonRenderer? _polyFill;

        // ---- Post Scene ----
        private RenderTarget? _sceneTarget;
        /// <summary>
        /// Framebuffer bound when BeginSceneTarget ran; the last enabled post effect, or the plain
        /// copy, writes here, so BeginSceneTarget must come before EndSceneTarget.
        /// </summary>
        private int _prevFramebuffer;
        private int _prevReadFramebuffer;
        /// <summary>
        /// Two color targets that effects alternate between, so no effect reads the texture it is
        /// writing.
        /// </summary>
        private ColorTarget? _pingPongA;
        private ColorTarget? _pingPongB;

        /// <summary>
        /// Used only when no post effect is enabled, to carry the scene image to the output
        /// unchanged.
        /// </summary>
        private GlCopyEffect? _copyEffect;
        private readonly bool _anisotropicFilteringSupported;

        public bool AnisotropicFilteringSupported => _anisotropicFilteringSupported;

        /// <summary>
        /// Makes GL calls, so an OpenGL context must be current when this is constructed.
        /// </summary>
        public OpenTKRenderDevice()
        {
            // Walks the indexed extension list and stops at the first match; the flag decides
            // whether GlTexture2D sets anisotropy.
            int numExtension = GL.GetInteger(GetPName.NumExtensions);
            _anisotropicFilteringSupported = false;
            for (int extension = 0; extension < numExtension; extension++)
            {
                if (GL.GetString(StringNameIndexed.Extensions, extension) == "GL_EXT_texture_filter_anisotropic")
                {
                    _anisotropicFilteringSupported = true;
                    break;
                }
            }
        }

        /// <summary>
        /// An enum value outside the three cases leaves the cull state as it was.
        /// </summary>
        public override void SetCullMode(CullMode mode)
        {
            switch (mode)
            {
                case CullMode.None:
                    GL.Disable(EnableCap.CullFace);
                    break;
                case CullMode.Back:
                    GL.Enable(EnableCap.CullFace);
                    GL.CullFace(TriangleFace.Back);
                    break;
                case CullMode.Front:
                    GL.Enable(EnableCap.CullFace);
                    GL.CullFace(TriangleFace.Front);
                    break;
            }
        }

        /// <summary>
        /// Draws the fullscreen triangle with the program a post effect has bound; each effect
        /// calls it last in Apply.
        /// </summary>
        internal void EndGpuTimer() => _fullscreenTriangle.Draw();

        public IList<IGlPostProcessEffect> PostEffects => _postEffects;

        /// <summary>
        /// Unknown names are ignored; when names repeat, only the first effect with that name is
        /// changed.
        /// </summary>
        public void SetPostEffectEnabled(string name, bool enabled)
        {
            var fx = GetPostEffectByName(name);
            if (fx != null) fx.IsEnabled = enabled;
        }

        /// <summary>
        /// Matches the name exactly and returns the first hit in chain order, or null.
        /// </summary>
        public IGlPostProcessEffect? GetPostEffectByName(string name)
            => _postEffects.FirstOrDefault(fx => fx.Name == name);

        public T? GetPostEffect<T>() where T : class, IGlPostProcessEffect
            => _postEffects.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Resets shared GL state each frame, since the stages and helpers below change depth, cull
        /// and blend settings as they go.
        /// </summary>
        public override void BeginFrame()
        {
            // Depth
            GL.Enable(EnableCap.DepthTest);
            GL.DepthFunc(DepthFunction.Lequal);

            // Cull back-faces by default
            GL.Enable(EnableCap.CullFace);
            GL.CullFace(TriangleFace.Back);
            // Clockwise winding counts as front-facing, so back-face culling removes
            // counter-clockwise triangles.
            GL.FrontFace(FrontFaceDirection.Cw);

            // Default blend
            GL.Enable(EnableCap.Blend);
            // One and OneMinusSrcAlpha is the premultiplied-alpha blend: the source color is added
            // as is and the destination is scaled by what the source leaves uncovered.
            GL.BlendFunc(BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
            GL.BlendEquation(BlendEquationMode.FuncAdd);
        }

        public override void EndFrame()
        {
        }

        /// <summary>
        /// Creates the scene target once and keeps it; later calls only resize and rebind it.
        /// </summary>
        public override void BeginSceneTarget(RenderContext rc)
        {
            // Create scene target if needed
            if (_sceneTarget == null)
                _sceneTarget = new RenderTarget();

            // Save previous GL state
            _prevFramebuffer = GL.GetInteger(GetPName.FramebufferBinding);
            _prevReadFramebuffer = GL.GetInteger(GetPName.ReadFramebufferBinding);

            // Resizing before binding keeps the scene target matched to the viewport for each
            // frame.
            _sceneTarget.Resize(rc.Viewport.Width, rc.Viewport.Height);
            _sceneTarget.Bind();
        }

        /// <summary>
        /// End scene rendering, run post-process chain (ping-pong between two FBOs),
        /// so each effect reads from the previous output (including those after the first).
        /// </summary>
        public override void EndSceneTarget(RenderContext rc)
        {
            // Without a prior BeginSceneTarget nothing was rendered offscreen, so there is nothing
            // to post-process.
            if (_sceneTarget == null)
                return;

            int w = rc.Viewport.Width;
            int h = rc.Viewport.Height;

            // Ping-pong targets and the copy effect are made on first use and resized every frame
            // to match the viewport.
            _pingPongA ??= new ColorTarget();
            _pingPongB ??= new ColorTarget();
            _copyEffect ??= new GlCopyEffect(this);

            // Make sure ping-pong textures align with the current viewport.
            _pingPongA.Resize(w, h);
            _pingPongB.Resize(w, h);

            // Every effect gets the scene depth texture, while the color input moves forward
            // through the chain.
            int srcTex = _sceneTarget.ColorTexture;
            int depthTex = _sceneTarget.DepthTexture;
            bool executed = false;

            // Example with A on, B off and C on: A reads the scene color, which is neither
            // ping-pong texture, so it writes pingPongA; B is skipped; C is the last enabled
            // effect and reads pingPongA while writing straight to the saved framebuffer.
            for (int i = 0; i < _postEffects.Count; i++)
            {
                var fx = _postEffects[i];
                if (!fx.IsEnabled)
                    continue;

                executed = true;

                int dstFbo;
                // The last enabled effect writes to the saved output; each earlier one writes to
                // whichever ping-pong target is not its input.
                if (IsLastEnabledAfter(i))
                {
                    dstFbo = _prevFramebuffer;
                }
                else
                {
                    var dst = (srcTex == _pingPongA.Texture) ? _pingPongB : _pingPongA;
                    dstFbo = dst.Framebuffer;
                    fx.Apply(this, rc, srcTex, depthTex, dstFbo, w, h);
                    srcTex = dst.Texture;
                    continue;
                }

                fx.Apply(this, rc, srcTex, depthTex, dstFbo, w, h);
            }

            // With no effect enabled, the scene color still has to reach the output, so the copy
            // effect writes it there.
            if (!executed)
                _copyEffect.Apply(this, rc, srcTex, depthTex, _prevFramebuffer, w, h);
        }

        /// <summary>
        /// Returns true when no effect after index is enabled; each call scans the rest of the
        /// list.
        /// </summary>
        private bool IsLastEnabledAfter(int index)
        {
            for (int j = index + 1; j < _postEffects.Count; j++)
                if (_postEffects[j].IsEnabled) return false;
            return true;
        }

        public override void SetViewport(int x, int y, int width, int height)
            => GL.Viewport(x, y, width, height);

        public override void Clear(float r, float g, float b, float a)
        {
            GL.ClearColor(r, g, b, a);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
        }

        /// <summary>
        /// A zero or negative width or height falls back to aspect 1 rather than dividing by zero.
        /// Example: 1920x1080 gives 1.778, and an OrthoHeight of 100 gives a top-down box of ±88.9
        /// by ±50.
        /// </summary>
        public override Matrix4x4 CreateProjectionMatrix(Camera camera,
            ViewportType viewportType, int viewportWidth, int viewportHeight)
        {
            float aspect = (viewportWidth > 0 && viewportHeight > 0)
                ? (float)viewportWidth / viewportHeight
                : 1f;

            if (viewportType == ViewportType.View2DTopDown)
            {
                float halfH = camera.OrthoHeight * 0.5f;
                float halfW = halfH * aspect;
                return CreateOrthoProjectionRH(-halfW, halfW, -halfH, halfH,
                    camera.NearClip, camera.FarClip);
            }

            // FieldOfView is in degrees and is the vertical angle.
            float fov = camera.FieldOfView * MathF.PI / 180f;
            return CreatePerspectiveProjectionRH(fov, aspect, camera.NearClip, camera.FarClip);
        }

        /// <summary>
        /// OpenGL-style perspective in row-vector layout: the -1 puts -z into w, and depth maps to
        /// NDC -1 at the near plane and +1 at the far plane.
        /// </summary>
        private static Matrix4x4 CreatePerspectiveProjectionRH(float fovYRadians,
            float aspect, float near, float far)
        {
            float f = 1f / (float)Math.Tan(fovYRadians * 0.5f);
            float a00 = f / aspect, a11 = f;
            // Example with near 0.1 and far 100: a22 ≈ -1.002 and a23 ≈ -0.2002, so a point at z =
            // -0.1 gives z' = 0.1002 - 0.2002 = -0.1 and w = 0.1, which is NDC -1.
            float a22 = (far + near) / (near - far);
            float a23 = (2f * far * near) / (near - far);

            return new Matrix4x4(
                a00, 0, 0, 0,
                0, a11, 0, 0,
                0, 0, a22, -1,
                0, 0, a23, 0);
        }

        /// <summary>
        /// Row-vector orthographic matrix; the offsets sit in the bottom row, and w stays 1 so
        /// there is no perspective divide.
        /// </summary>
        private static Matrix4x4 CreateOrthoProjectionRH(
            float left, float right,
            float bottom, float top,
            float near, float far)
        {
            float a00 = 2f / (right - left);
            float a11 = 2f / (top - bottom);
            // Maps z = -near to NDC -1 and z = -far to +1: (-near·2 + far + near) / (near - far) =
            // -1.
            float a22 = 2f / (near - far);
            float w0 = -(right + left) / (right - left);
            float w1 = -(top + bottom) / (top - bottom);
            float w2 = (far + near) / (near - far);

            return new Matrix4x4(
                a00, 0, 0, 0,
                0, a11, 0, 0,
                0, 0, a22, 0,
                w0, w1, w2, 1);
        }

        /// <summary>
        /// Each case sets only the state its stage needs; anything not set here carries over from
        /// earlier calls.
        /// </summary>
        public override void ApplyWorldStage(WorldStage stage, bool isPicking)
        {
            switch (stage)
            {
                // Writes depth with culling off so faces of either winding fill the depth buffer.
                case WorldStage.DepthPrepass:
                    GL.Enable(EnableCap.DepthTest);
                    GL.DepthMask(true);
                    GL.DepthFunc(DepthFunction.Lequal);
                    GL.Disable(EnableCap.CullFace);
                    break;

                // The stage ends with depth testing on, depth writes off, culling on and
                // straight-alpha blending.
                case WorldStage.Opaque:
                    GL.Enable(EnableCap.DepthTest);
                    GL.DepthMask(true);
                    GL.DepthFunc(DepthFunction.Lequal);
                    GL.Enable(EnableCap.CullFace);
                    GL.Enable(EnableCap.Blend);
                    GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
                    GL.DepthMask(false);
                    break;

                // Overlays ignore scene depth and draw over everything.
                case WorldStage.Overlay:
                    GL.Disable(EnableCap.DepthTest);
                    GL.DepthMask(false);
                    break;
            }
        }

        /// <summary>
        /// The pool buffer must hold width × height × 3 bytes; the RGBA variant needs × 4.
        /// </summary>
        public override Texture2D CreateTextureRgb(Resolution resolution, PoolArray<byte> data) =>
        new GlTexture2D(this, resolution,
            PixelInternalFormat.Rgb8, PixelFormat.Rgb, PixelType.UnsignedByte, data.Data);

        public override Texture2D CreateTextureRgba(Resolution resolution, PoolArray<byte> data) =>
        new GlTexture2D(this, resolution,
            PixelInternalFormat.Rgba8, PixelFormat.Rgba, PixelType.UnsignedByte, data.Data);

        /// <summary>
        /// Stores heights as one 32-bit float channel, so values keep full precision and are not
        /// clamped to 0..1.
        /// </summary>
        public override Texture2D CreateHeightmapTexture(Map heightmap) =>
        new GlTexture2D(this, heightmap.Resolution,
            PixelInternalFormat.R32f, PixelFormat.Red, PixelType.Float, heightmap.Data);

        /// <summary>
        /// Draw later casts meshes back to GridMesh, so meshes from this device must come from
        /// here.
        /// </summary>
        public override Mesh CreateGridMesh(Resolution resolution) =>
            GridMesh.Create(this, resolution);

        public override ShaderProgram CreateProgram(string vertexSource, string fragmentSource) =>
            new GlShaderProgram(this, vertexSource, fragmentSource);

        /// <summary>
        /// Creates the pick buffer once and clears it at the requested size on every pass.
        /// </summary>
        public override void BeginPickPass(int viewportWidth, int viewportHeight)
        {
            _pick ??= new PickBuffer();
            _pick.BeginPass(viewportWidth, viewportHeight);
        }

        public override void EndPickPass() => _pick?.EndPass();

        /// <summary>
        /// When no pick pass has ever run, it returns false with id 0 and depth 1.
        /// </summary>
        public override bool TryReadPickPixel(int x, int yTopLeft, out uint id, out float depth01)
        {
            id = 0; depth01 = 1f;
            // Ensure read from FBO attachment 0
            GL.ReadBuffer(ReadBufferMode.ColorAttachment0);
            // yTopLeft counts rows from the top of the viewport.
            return _pick != null && _pick.TryReadPick(x, yTopLeft, out id, out depth01);
        }

        // Projection-only inverse using NDC depth
        public override bool TryUnprojectFromDepth01(RenderContext rc, Vector2 screenPx, float depth01, out Vector3 world)
        {
            // Maps depth from 0..1 to NDC -1..1, so 0.5 becomes 0.
            float ndcZ = depth01 * 2f - 1f;
            return TryUnproject(rc, screenPx, ndcZ, out world);
        }

        /// <summary>
        /// Passing any mesh that is not a GridMesh throws InvalidCastException.
        /// </summary>
        public override void Draw(Mesh mesh) => ((GridMesh)mesh).Draw();

        public override void DrawTexturedBillboard(DrawContext dc, in Vector3 centerWorld,
            float widthMeters, float heightMeters, Texture2D texture,
            BillboardMode mode, in Vector4 color)
        {
            _billboard ??= new BillboardRenderer(this);
            _billboard.Draw(dc, centerWorld, widthMeters, heightMeters, texture, mode, color);
        }

        /// <summary>
        /// Fewer than two points cannot form a segment, so the call does nothing.
        /// </summary>
        public override void DrawPolyline(DrawContext dc, in Matrix4x4 world,
            ReadOnlySpan<Vector3> points, float thicknessPx, in Vector4 color, bool closed)
        {
            if (points.Length < 2) return;
            _polyline ??= new RibbonRenderer(this);
            _polyline.Draw(dc, world, points, thicknessPx, color, closed);
        }

        public override void FillPolygon(
            DrawContext dc,
            in Vector3 centerWorld,
            ReadOnlySpan<Vector2> polygonLocal,
            float radiusPx,
            in Vector4 color,
            PolygonFillMode mode)
        {
            if (mode != PolygonFillMode.Fan) return; // Fan only: PolygonRenderer fills a triangle fan

            // Fewer than three vertices enclose no area.
            if (polygonLocal.Length < 3) return;
            _polyFill ??= new PolygonRenderer(this);
            _polyFill.Draw(dc, centerWorld, polygonLocal, radiusPx, color);
        }

        /// <summary>
        /// Row-vector order: view first, then the axis remap, then projection, so a point is
        /// multiplied as v · View · AxisRemap · Proj.
        /// </summary>
        public override Matrix4x4 GetWorldToClip(in RenderContext rc)
            => rc.View * AxisRemap * rc.Proj;

        /// <summary>
        /// Gives NaN when w is near zero, such as a point in the camera plane. Y is flipped so NDC
        /// +1 is screen row 0; in an 800x600 viewport, NDC (0, 0) lands at (400, 300).
        /// </summary>
        public override Vector2 ClipToScreen(in RenderContext rc, in Vector4 clip)
        {
            if (MathF.Abs(clip.W) < 1e-6f) return new Vector2(float.NaN, float.NaN);
            var ndc = new Vector2(clip.X / clip.W, clip.Y / clip.W);
            var screen = new Vector2(
                (ndc.X * 0.5f + 0.5f) * rc.Viewport.Width,
                (-ndc.Y * 0.5f + 0.5f) * rc.Viewport.Height);
            return screen;
        }

        /// <summary>
        /// Inverts the full world-to-clip matrix, so the result includes the axis remap and is in
        /// world space.
        /// </summary>
        public override bool TryUnproject(in RenderContext rc, in Vector2 screenPx, float ndcZ, out Vector3 world)
        {
            world = default;
            // Undoes ClipToScreen: pixel (0, 0) becomes NDC (-1, 1).
            var ndcX = (screenPx.X / rc.Viewport.Width) * 2f - 1f;
            var ndcY = 1f - (screenPx.Y / rc.Viewport.Height) * 2f;
            var w2c = GetWorldToClip(rc);
            if (!Matrix4x4.Invert(w2c, out var inv)) return false;

            // The homogeneous result must be divided by w; a near-zero w returns false instead of
            // dividing by it.
            var wh = Vector4.Transform(new Vector4(ndcX, ndcY, ndcZ, 1f), inv);
            if (MathF.Abs(wh.W) < 1e-6f) return false;
            world = new Vector3(wh.X, wh.Y, wh.Z) / wh.W;
            return true;
        }

        /// <summary>
        /// Mirrors TryUnprojectFromDepth01; with w near zero it returns false and depth01 stays 1.
        /// </summary>
        public override bool TryProjectToDepth01(in RenderContext rc, in Vector3 world, out float depth01)
        {
            depth01 = 1f;
            var clip = GetWorldToClip(rc);
            var v = Vector4.Transform(new Vector4(world, 1f), clip);
            if (MathF.Abs(v.W) < 1e-6f) return false;
            float ndcZ = v.Z / v.W;
            depth01 = ndcZ * 0.5f + 0.5f;
            return true;
        }

        /// <summary>
        /// Forces the next UpdateSceneDepthCache to copy even if size and revisions have not
        /// changed.
        /// </summary>
        public override void InvalidateSceneDepth() => _sdDirty = true;

        /// <summary>
        /// Copies scene depth only when the size, the camera or viewport revision, or an explicit
        /// invalidation says it is out of date, so repeated calls in an unchanged view cost
        /// nothing.
        /// </summary>
        public override void UpdateSceneDepthCache(RenderContext rc)
        {
            _sceneDepth ??= new DepthBuffer();

            if (_sdW != rc.Viewport.Width || _sdH != rc.Viewport.Height)
            {
                _sdW = rc.Viewport.Width; _sdH = rc.Viewport.Height;
                _sdDirty = true;
            }

            if (rc.Camera.Revision != _sdViewRev || rc.Viewport.Revision != _sdVpRev)
            {
                _sdViewRev = rc.Camera.Revision;
                _sdVpRev = rc.Viewport.Revision;
                _sdDirty = true;
            }

            if (!_sdDirty) return;

            _sceneDepth.CopyFromBound(rc.Viewport.Width, rc.Viewport.Height);
            _sdDirty = false;
        }

        /// <summary>
        /// Returns false until UpdateSceneDepthCache has run once.
        /// </summary>
        public override bool TryReadSceneDepth01(RenderContext rc, Vector2 screenPx, out float depth01)
        {
            depth01 = 1f;
            if (_sceneDepth == null) return false;
            // Rounds to the nearest pixel; y counts from the top, as in picking.
            int x = (int)MathF.Round(screenPx.X);
            int yTop = (int)MathF.Round(screenPx.Y);
            return _sceneDepth.TryReadDepth(x, yTop, out depth01);
        }

        /// <summary>
        /// Inserts inject on the line after the first match of the marker text from the string
        /// table. When the marker is missing, inject is appended between two separator strings.
        /// </summary>
        public static string InjectAfterVersion(string src, string inject)
        {
            int idx = src.IndexOf(StringTable.Get(29258));
            if (idx < 0) return src + StringTable.Get(30121) + inject + StringTable.Get(30121);
            // If no newline follows the marker, IndexOf returns -1 and idx + 1 is 0, so inject
            // goes at the very start.
            idx = src.IndexOf('\n', idx);
            return src[..(idx + 1)] + inject + StringTable.Get(30121) + src[(idx + 1)..];
        }

        /// <summary>
        /// Reads from the read framebuffer bound at call time, starting at its bottom-left corner;
        /// flipY reorders rows so the first row is the top.
        /// </summary>
        public PoolArray<byte> ReadCurrentFramebufferRgb(Resolution resolution, bool flipY)
        {
            // The size is exact with no row padding, three bytes per pixel.
            var rgb = new PoolArray<byte>(resolution.X * resolution.Y * 3);

            int prevPack = GL.GetInteger(GetPName.PackAlignment);
            var prevFbo = GL.GetInteger(GetPName.ReadFramebufferBinding);

            // Rows are packed tight at alignment 1: a width of 101 gives 303-byte rows, and the
            // default alignment of 4 would pad each row to 304 and overrun this buffer.
            GL.PixelStore(PixelStoreParameter.PackAlignment, 1);
            GL.ReadPixels(
                0,
                0,
                resolution.X,
                resolution.Y,
                PixelFormat.Rgb,
                PixelType.UnsignedByte,
                rgb.Data
            );
            GL.PixelStore(PixelStoreParameter.PackAlignment, prevPack);
            GL.BindFramebuffer(FramebufferTarget.ReadFramebuffer, prevFbo);

            if (flipY)
                FlipVertically(rgb, resolution.X, resolution.Y);

            return rgb;
        }

        /// <summary>
        /// Swaps row y with row h-1-y through a one-row temporary buffer. For h = 5, rows 0↔4 and
        /// 1↔3 swap and row 2 stays put.
        /// </summary>
        private static void FlipVertically(PoolArray<byte> rgb, int w, int h)
        {
            int stride = w * 3;
            using var tmp = new PoolArray<byte>(stride);
            for (int y = 0; y < h / 2; y++)
            {
                var a = y * stride;
                var b = (h - 1 - y) * stride;

                Buffer.BlockCopy(rgb.Data, a, tmp.Data, 0, stride);
                Buffer.BlockCopy(rgb.Data, b, rgb.Data, a, stride);
                Buffer.BlockCopy(tmp.Data, 0, rgb.Data, b, stride);
            }
        }
    }
}

/// <summary>
/// Owns one GL 2D texture made from a byte or float array. Byte RGB and RGBA uploads get mipmaps
/// and optional anisotropy; the float path uses plain linear filtering. Both clamp at the edges,
/// leave the texture unbound when done, and free the GL name on Dispose.
/// </summary>
internal sealed class GlTexture2D : Texture2D
{
    public int TextureId { get; private set; }

    public int Width { get; }

    public int Height { get; }

    public GlTexture2D(OpenTKRenderDevice device, Resolution resolution,
        PixelInternalFormat internalFormat, PixelFormat pixelFormat, PixelType pixelType,
        byte[] data)
        : base(device)
    {
        // Only RGB and RGBA byte uploads get mipmaps; other formats on this path use plain linear
        // filtering.
        bool mips = pixelFormat == PixelFormat.Rgba || pixelFormat == PixelFormat.Rgb;

        Width = resolution.X;
        Height = resolution.Y;

        TextureId = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, TextureId);

        GL.TexImage2D(
            TextureTarget.Texture2D,
            level: 0,
            internalformat: internalFormat,
            width: Width,
            height: Height,
            border: 0,
            format: pixelFormat,
            type: pixelType,
            pixels: data);

        if (mips)
        {
            GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

            // Add anisotropic filtering when available
            if (device.AnisotropicFilteringSupported)
            {
                float maxAniso = 0f;
                GL.GetFloat((GetPName)ExtTextureFilterAnisotropic.MaxTextureMaxAnisotropyExt, ref maxAniso);
                // Caps anisotropy at 8, or lower if the driver's maximum is lower.
                var wanted = MathF.Min(8f, maxAniso);
                GL.TexParameter(TextureTarget.Texture2D,
                    (TextureParameterName)ExtTextureFilterAnisotropic.TextureMaxAnisotropyExt,
                    wanted);
            }
        }
        else
        {
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
            GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        }

        // Clamping keeps edge sampling from wrapping around to the far side of the texture.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        // Unbinding leaves no texture of this object bound on the active unit for later GL calls.
        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// The float path, used for heightmaps, makes no mipmaps and filters linearly at one level.
    /// </summary>
    public GlTexture2D(OpenTKRenderDevice device, Resolution resolution,
        PixelInternalFormat internalFormat, PixelFormat pixelFormat, PixelType pixelType,
        float[] data)
        : base(device)
    {
        Width = resolution.X;
        Height = resolution.Y;


        TextureId = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, TextureId);

        GL.TexImage2D(
            TextureTarget.Texture2D,
            level: 0,
            internalformat: internalFormat,
            width: Width,
            height: Height,
            border: 0,
            format: pixelFormat,
            type: pixelType,
            pixels: data);

        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);

        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        GL.BindTexture(TextureTarget.Texture2D, 0);
    }

    /// <summary>
    /// unit is an offset from Texture0, so 2 selects Texture2; the active unit stays changed after
    /// the call.
    /// </summary>
    public void BindToUnit(int unit)
    {
        GL.ActiveTexture(TextureUnit.Texture0 + unit);
        GL.BindTexture(TextureTarget.Texture2D, TextureId);
    }

    /// <summary>
    /// Zeroing the id makes a second Dispose a no-op.
    /// </summary>
    public override void Dispose()
    {
        if (TextureId != 0)
        {
            GL.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }
}
