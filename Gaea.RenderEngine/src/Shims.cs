/*
 * Wraps OpenGL offscreen framebuffers and a pair of shader programs. RenderTarget builds a
 * framebuffer with an RGBA8 color texture and a 24-bit depth texture, and ColorFramebuffer builds
 * one with a color texture only. Both create their GL objects lazily in Resize, rebuild them only
 * when the clamped size changes, and leave the default framebuffer bound afterwards.
 * PickingShaderSet owns a standard and a picking ShaderProgram and returns one of them based on
 * DrawContext.IsPicking. All GL calls need a current OpenGL context on the calling thread.
 */
using System;
using OpenTK.Graphics.OpenGL4;
using DalsaTec.Gaea.RenderEngine.Rendering;

/// <summary>
/// Owns an offscreen FBO with a color + depth texture pair.
/// </summary>
internal sealed class RenderTarget : IDisposable
{
	/// <summary>
	/// This stays 0 until the first Resize; Resize uses 0 to mean "not built yet".
	/// </summary>
	private int framebuffer;
	private int colorTexture;
	private int depthTexture;
	private int width;
	private int height;

	public int ColorTexture => colorTexture;
	public int DepthTexture => depthTexture;
	public int Width => width;
	public int Height => height;

	public void Resize(int width, int height)
	{
		// Sizes are clamped to at least 1, so Resize(0, 480) builds a 1x480 target. The
		// framebuffer check means the first call always builds, even when the size matches the
		// zeroed fields.
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		if (framebuffer != 0 && this.width == width && this.height == height)
			return;

		// Every rebuild deletes the old framebuffer and textures first, so handles read from
		// ColorTexture or DepthTexture before a resize are no longer valid.
		Dispose();
		this.width = width;
		this.height = height;

		framebuffer = GL.GenFramebuffer();
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);

		// Color texture — RGBA8 with linear filtering, clamped to edge.
		colorTexture = GL.GenTexture();
		GL.BindTexture(TextureTarget.Texture2D, colorTexture);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
		// Passing IntPtr.Zero allocates storage without uploading pixels, so the contents are
		// undefined until something is drawn.
		GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0,
			PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
		GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
			TextureTarget.Texture2D, colorTexture, 0);

		// Depth texture.
		depthTexture = GL.GenTexture();
		GL.BindTexture(TextureTarget.Texture2D, depthTexture);
		// The depth texture uses nearest filtering and sets no wrap mode, unlike the color
		// texture.
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Nearest);
		GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent24, width, height, 0,
			PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
		GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
			TextureTarget.Texture2D, depthTexture, 0);

		// These calls make attachment 0 the draw and read target of this framebuffer.
		GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
		GL.ReadBuffer(ReadBufferMode.ColorAttachment0);

		var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
		// On this throw the framebuffer stays bound and the new objects stay owned by this
		// instance until the next Dispose or Resize.
		if (status != FramebufferErrorCode.FramebufferComplete)
			throw new InvalidOperationException("FrameCaptureBuffer framebuffer incomplete: " + status.ToString());

		// Unbinding here keeps later draws from landing in this target until Activate binds it
		// explicitly.
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
	}

	public void Activate()
	{
		// Before the first Resize, framebuffer is 0, so this binds the default framebuffer with a
		// 0x0 viewport.
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, framebuffer);
		GL.Viewport(0, 0, width, height);
	}

	public void Dispose()
	{
		// The zero checks and the resets make Dispose safe to repeat, which Resize relies on by
		// calling it before every rebuild.
		if (colorTexture != 0) GL.DeleteTexture(colorTexture);
		if (depthTexture != 0) GL.DeleteTexture(depthTexture);
		if (framebuffer != 0) GL.DeleteFramebuffer(framebuffer);
		colorTexture = 0; depthTexture = 0; framebuffer = 0;
		width = 0; height = 0;
	}
}

/// <summary>
/// Owns a color-only offscreen FBO that can be rescaled to any size.
/// </summary>
internal sealed class ColorFramebuffer : IDisposable
{
	private int fbo;
	private int colorTex;
	private int width;
	private int height;

	public int FramebufferHandle => fbo;
	public int ColorTexture => colorTex;

	public void Resize(int width, int height)
	{
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		// This follows the same rebuild rule as RenderTarget.Resize: nothing happens when the
		// framebuffer exists at the clamped size. The size is kept only for this check and is not
		// exposed.
		if (fbo != 0 && this.width == width && this.height == height)
			return;

		Dispose();
		this.width = width;
		this.height = height;

		fbo = GL.GenFramebuffer();
		GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);

		colorTex = GL.GenTexture();
		GL.BindTexture(TextureTarget.Texture2D, colorTex);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
		GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
		GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height, 0,
			PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
		GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
			TextureTarget.Texture2D, colorTex, 0);

		GL.DrawBuffer(DrawBufferMode.ColorAttachment0);
		GL.ReadBuffer(ReadBufferMode.ColorAttachment0);

		var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
		if (status != FramebufferErrorCode.FramebufferComplete)
			throw new InvalidOperationException("Offscreen target framebuffer incomplete: " + status.ToString());

		GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
	}

	public void Dispose()
	{
		if (colorTex != 0) GL.DeleteTexture(colorTex);
		if (fbo != 0) GL.DeleteFramebuffer(fbo);
		colorTex = 0; fbo = 0; width = 0; height = 0;
	}
}

/// <summary>
/// Pair of compiled shader programs: a normal shader and a picking shader.
/// </summary>
internal sealed class PickingShaderSet : IDisposable
{
	public readonly ShaderProgram StandardShader;
	public readonly ShaderProgram PickingShader;

	public PickingShaderSet(ShaderProgram standardShader, ShaderProgram pickingShader)
	{
		StandardShader = standardShader;
		PickingShader = pickingShader;
	}

	public ShaderProgram SelectShader(DrawContext context)
	{
		// Picking draws get the picking program; every other draw gets the standard one.
		if (context.IsPicking)
			return PickingShader;
		return StandardShader;
	}

	public void Dispose()
	{
		// Disposing the set disposes both programs, so callers must not dispose the programs they
		// passed to the constructor separately.
		StandardShader.Dispose();
		PickingShader.Dispose();
	}
}
