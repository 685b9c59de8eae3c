/*
 * A serializable graph note that holds a name, markdown text, UI color and icon identifiers, a
 * position, a size, a type, a lock state, a group and a graph index. Name, Markdown, Type and
 * IsLocked carry Parameter attributes; the other members are plain properties.
 */
using System;
using Newtonsoft.Json;

namespace DalsaTec.Gaea.Engine.Fx
{
	//--------------------------------------------------------------------

	[Serializable]
	public class Note : IPropable
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public Note() {
        }

		/// <summary>
		/// Unique Id
		/// </summary>
		private int _id;

		/// <summary>
		/// Optional note name
		/// </summary>
		private string _name;

		/// <summary>
		/// Optional note markdown content
		/// </summary>
		private string _markdown;

		/// <summary>
		/// Optional color identifier, used by UI to set color on note
		/// </summary>
		private string _color;

		/// <summary>
		/// Optional icon identifier, used by UI to set icon on note
		/// </summary>
		private string _icon;
		/// <summary>
		/// Position starts at the default Float2 and Size at Float2(178, 178).
		/// </summary>
		private Float2 _position;
		private Float2 _size = new(178, 178);
		/// <summary>
		/// Defaults to OnlyText, the same default the Parameter attribute on Type declares.
		/// </summary>
		private NoteType _type = NoteType.OnlyText;
		/// <summary>
		/// Starts false, the same value that Parameter(false) on IsLocked declares.
		/// </summary>
		private bool _isLocked;
		private int _graphIndex;
		private int _group;

		/// <summary>
		/// Unique Id
		/// </summary>
		public int Id
		{
			// Uniqueness is not checked in this class; a new note keeps Id 0 until one is
			// assigned.
			get => _id;
            set => _id = value;
        }

		/// <summary>
		/// Optional note name
		/// </summary>
		[Parameter(Parameters.TextBox)]
		public string Name
		{
			get => _name;
            set => _name = value;
        }

		/// <summary>
		/// Optional note markdown content
		/// </summary>
		[Parameter(Parameters.TextBox)]
		public string Markdown
		{
			get => _markdown;
            set => _markdown = value;
        }

		/// <summary>
		/// Optional color identifier, used by UI to set color on note
		/// </summary>
		public string Color
		{
			get => _color;
            set => _color = value;
        }

		/// <summary>
		/// Optional icon identifier, used by UI to set icon on note
		/// </summary>
		public string Icon
		{
			get => _icon;
            set => _icon = value;
        }

		/// <summary>
		/// Draw position
		/// </summary>
		public Float2 Position
		{
			get => _position;
            set => _position = value;
        }

		/// <summary>
		/// Draw size
		/// </summary>
		public Float2 Size
		{
			get => _size;
            set => _size = value;
        }

		/// <summary>
		/// Type of note
		/// </summary>
		[Parameter(Parameters.Enum, NoteType.OnlyText)]
		public NoteType Type
		{
			get => _type;
            set => _type = value;
        }

		/// <summary>
		/// True if the note is locked
		/// </summary>
		[Parameter(false)]
		public bool IsLocked
		{
			get => _isLocked;
            set => _isLocked = value;
        }

		/// <summary>
		/// Graph index if this is a group note
		/// </summary>
		public int GraphIndex
		{
			// Starts at 0 like Group; both are plain integers with no range checks here.
			get => _graphIndex;
            set => _graphIndex = value;
        }

		/// <summary>
		/// Group
		/// </summary>
		public int Group
		{
			get => _group;
            set => _group = value;
        }
	}

	//--------------------------------------------------------------------
}
