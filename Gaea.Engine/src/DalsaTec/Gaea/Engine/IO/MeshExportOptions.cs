/*
 * Carries mesh export settings as a mutable value type whose initializers give the defaults, such
 * as Vertices 1, LODCount 1, texture coordinates on, normals and walls off, terrain scale and a
 * top-left UV origin.
 */
using System.Numerics;

namespace DalsaTec.Gaea.Engine.IO;

public struct MeshExportOptions
{
	private int vertices = 1;
	private bool createTextureCoordinates = true;
	private bool createNormals = false;
	private bool createWalls = false;
	private MeshScale scale = MeshScale.FromTerrain;
	private bool centered = false;
	private float posX = 0;
	private float posY = 0;
	private int lodCount = 1;
	private bool plusOne = false;
	private UVOrigin uvOrigin = UVOrigin.TopLeft;

	/// <summary>
	/// The explicit constructor makes new MeshExportOptions() run the field initializers;
	/// default(MeshExportOptions) skips them and leaves every field zero or false.
	/// </summary>
	public MeshExportOptions()
	{
	}

	/// <summary>
	/// Readonly getters let these properties be read on readonly instances without a defensive
	/// copy.
	/// </summary>
	public int Vertices
	{
		readonly get => vertices;
		set => vertices = value;
	}
	public bool CreateTextureCoordinates
	{
		readonly get => createTextureCoordinates;
		set => createTextureCoordinates = value;
	}
	public bool CreateNormals
	{
		readonly get => createNormals;
		set => createNormals = value;
	}
	public bool CreateWalls
	{
		readonly get => createWalls;
		set => createWalls = value;
	}
	public MeshScale Scale
	{
		readonly get => scale;
		set => scale = value;
	}
	public bool Centered
	{
		readonly get => centered;
		set => centered = value;
	}
	public float PosX
	{
		readonly get => posX;
		set => posX = value;
	}
	public float PosY
	{
		readonly get => posY;
		set => posY = value;
	}
	public int LODCount
	{
		readonly get => lodCount;
		set => lodCount = value;
	}
	public bool PlusOne
	{
		readonly get => plusOne;
		set => plusOne = value;
	}
	public UVOrigin UVOrigin
	{
		readonly get => uvOrigin;
		set => uvOrigin = value;
	}
	/// <summary>
	/// Public fields rather than properties, spanning (0,0) to (1,1) by default.
	/// </summary>
	public Vector2 TopLeft = new();
	public Vector2 BottomRight = new(1, 1);
}
