/*
 * Edits a note's markdown in a draggable window scaled by the shell UI scale; the text is loaded
 * on open, and the btnCancel_Click handler writes it back to the element and its note, refreshes,
 * marks the project modified and raises the note-changed event before closing.
 */
using DalsaTec.Gaea;
using System.Windows;

namespace DalsaTec.Gaea.Dialogs
{
    public partial class NoteWindow
    {
        public NoteElement Note { get; set; }
        public NoteWindow()
        {
            InitializeComponent();

            UIScaler.ScaleX = O.Shell.UIScale;
            UIScaler.ScaleY = O.Shell.UIScale;
            Width *= O.Shell.UIScale;
            Height *= O.Shell.UIScale;

            MouseLeftButtonDown += (_, _) => DragMove();
            Loaded += NoteWindow_Loaded;
        }

        private void NoteWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Note must be assigned before the window is shown, since it is read here.
            inXaml.Text = Note.Note.Markdown;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Note.NoteText = inXaml.Text;
            Note.Note.Markdown = inXaml.Text;
            Note.Refresh();
            ProjectSession.MarkModified();
            NodeGraphHub.RaiseNoteChanged(Note.Note);
            Close();
        }
    }
}
