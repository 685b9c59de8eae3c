/*
 * Draws the ground grid as a single grid mesh with its own shader program; both are created on the
 * first Draw and reused until Dispose. Each draw binds the program and pushes the showGrid flag as
 * 1 or 0, the clip-to-world matrix, the camera position and the sun direction and color. It then
 * draws with culling off.
 */
using System.Numerics;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.RenderEngine.Core;
using DalsaTec.Gaea.RenderEngine.Rendering;

internal sealed class GridObjectRenderer : SceneObjectRenderer<GridObject>
{
	private ShaderProgram? _program;

	private Mesh? _mesh;

	public GridObjectRenderer(RenderDevice device, GridObject gridObject)
		: base(device, gridObject)
	{
	}

	public override void Draw(in DrawContext dc)
	{
		EnsureResources();
		if (_program == null || _mesh == null)
		{
			return;
		}
		_program.Bind();
		string name = StringTable.a(29103);
		bool value = sceneObject.showGrid;
		_program.SetUniform(name, value ? 1 : 0);
		name = StringTable.a(28676);
		Matrix4x4 value2 = dc.ClipToWorldMatrix;
		_program.SetUniform(name, in value2);
		name = StringTable.a(29693);
		value2 = dc.ClipToWorldMatrix;
		_program.SetUniform(name, in value2);
		name = StringTable.a(29640);
		Vector3 value3 = dc.Camera.Position;
		_program.SetUniform(name, in value3);
		name = StringTable.a(30157);
		value3 = dc.LightingSettings.SunDirection;
		_program.SetUniform(name, in value3);
		name = StringTable.a(30149);
		value3 = dc.LightingSettings.SunColor;
		_program.SetUniform(name, in value3);
		// Culling is off for this mesh so neither face is dropped; afterwards it is set to Back
		// whatever the mode was before.
		dc.SetCullMode(CullMode.None);
		dc.DrawMesh(_program, _mesh);
		dc.SetCullMode(CullMode.Back);
	}

	public override void Dispose()
	{
		// The fields are nulled after disposing, so a later Draw builds fresh resources instead of
		// using disposed ones.
		_program?.Dispose();
		_program = null;
		_mesh?.Dispose();
		_mesh = null;
	}

	private void EnsureResources()
	{
		if (_program == null)
		{
			string source = ShaderIncludeResolver.Resolve(StringTable.a(30527));
			string source2 = ShaderIncludeResolver.Resolve(StringTable.a(30579));
			_program = device.CreateProgram(source, source2);
		}
		if (_mesh == null)
		{
			Resolution resolution = new Resolution(2, 2);
			_mesh = device.CreateGridMesh(resolution);
		}
	}
}
