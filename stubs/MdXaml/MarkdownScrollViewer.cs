// Stand-in for MdXaml (not served): a scroll viewer that shows Markdown text, rendered by Markdig.Wpf.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MdXaml
{
    public class MarkdownScrollViewer : FlowDocumentScrollViewer
    {
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
            nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer),
            new PropertyMetadata(null, (d, e) => ((MarkdownScrollViewer)d).Render((string)e.NewValue)));

        public MarkdownScrollViewer()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        public string Markdown
        {
            get => (string)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }

        void Render(string markdown)
        {
            Document = string.IsNullOrEmpty(markdown) ? new FlowDocument() : Markdig.Wpf.Markdown.ToFlowDocument(markdown);
        }
    }
}
