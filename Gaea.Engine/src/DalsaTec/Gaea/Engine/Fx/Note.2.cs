/*
 * Carries the stored state of a note: identity, text, lock, appearance, placement and size, plus a
 * graph index and group number, with the name, text, lock and type properties tagged by Parameter
 * attributes.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;

namespace DalsaTec.Gaea.Engine.Fx
{
    [Serializable]
    public class Note : IPropable
    {
        public int Id { get; set; }
        [Parameter(Parameters.TextBox)]
        public string Name { get; set; }
        [Parameter(Parameters.TextBox)]
        public string Markdown { get; set; }
        [Parameter(false, 0, 1)]
        public bool IsLocked { get; set; }
        public string Color { get; set; }
        public string Icon { get; set; }
        public Float2 Position { get; set; }
        /// <summary>
        /// New notes default to 172 by 172 and to the OnlyText type.
        /// </summary>
        public Float2 Size { get; set; } = new Float2(172, 172);
        [Parameter(Parameters.Enum, NoteType.OnlyText, 0, 1)]
        public NoteType Type { get; set; } = NoteType.OnlyText;

        public int GraphIndex { get; set; }

        public int Group { get; set; }
    }
}
