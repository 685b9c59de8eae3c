/*
 * Lets the user edit a layer's note as markdown with a live preview. On load, the note is
 * HTML-decoded into the text box, each edit re-renders the preview, and the close button writes
 * the text back through AddNote. Layer must be set before the window loads, because the load
 * handler reads its note.
 */
using Gaea.Engine.Core.Layer;
using System.Diagnostics;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Engine.Core;

namespace Gaea.UI.Dialogs
{
    /// <summary>
    /// Interaction logic for NoteEditor.xaml
    /// </summary>
    public partial class NoteEditor
    {
        private LayerBase _layer;

        public NoteEditor()
        {
            InitializeComponent();
            Loaded += NoteEditor_Loaded;
            BtnShowHelp.Click += delegate
            {
                Process.Start("https://www.markdownguide.org/cheat-sheet/");
            };
        }

        public LayerBase Layer
        {
            get { return _layer; }
            set { _layer = value; }
        }

        private void NoteEditor_Loaded(object sender, RoutedEventArgs e)
        {
            BtnClose.Click += BtnClose_Click;
            InputText.TextChanged += Txt_TextChanged;
            InputText.Text = HttpUtility.HtmlDecode(_layer.Note);
            InputText.Focus();

            Keyboard.Focus(InputText);
        }

        private void Txt_TextChanged(object sender, TextChangedEventArgs e)
        {
            MarkdownViewer.Markdown = InputText.Text;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Passes the typed text as it stands, with no re-encoding here, so any encoding is
            // left to AddNote.
            _layer.AddNote(InputText.Text);
        }
    }
}
