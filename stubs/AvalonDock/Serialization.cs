// Stand-in for AvalonDock (not served): saves and loads a layout as XML; each anchorable gets its content back through a callback.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock.Layout.Serialization
{
    public class LayoutSerializationCallbackEventArgs : EventArgs
    {
        public LayoutSerializationCallbackEventArgs(LayoutContent model, object previousContent) { Model = model; Content = previousContent; }
        public LayoutContent Model { get; }
        public object Content { get; set; }
        public bool Cancel { get; set; }
    }

    public class XmlLayoutSerializer
    {
        public XmlLayoutSerializer(DockingManager manager) { Manager = manager; }

        public DockingManager Manager { get; }
        public event EventHandler<LayoutSerializationCallbackEventArgs> LayoutSerializationCallback;

        public void Serialize(string filepath) => Write(Manager.Layout).Save(filepath);
        public void Serialize(Stream stream) => Write(Manager.Layout).Save(stream);
        public void Serialize(TextWriter writer) => Write(Manager.Layout).Save(writer);
        public void Deserialize(string filepath) => Read(XDocument.Load(filepath));
        public void Deserialize(Stream stream) => Read(XDocument.Load(stream));
        public void Deserialize(TextReader reader) => Read(XDocument.Load(reader));

        static string Len(GridLength g) => new GridLengthConverter().ConvertToInvariantString(g);
        static GridLength Len(XAttribute a) => a == null ? new GridLength(1, GridUnitType.Star) : (GridLength)new GridLengthConverter().ConvertFromInvariantString(a.Value);

        static XDocument Write(LayoutRoot root)
        {
            var hidden = new XElement("Hidden", root.Hidden.Select(Element));
            // The root panel is written as RootPanel, the name the editor's built-in layouts use.
            var panel = root.RootPanel == null ? null : Element(root.RootPanel);
            return new XDocument(new XElement("LayoutRoot", panel == null ? null : new XElement("RootPanel", panel.Attributes(), panel.Elements()), hidden));
        }

        static XElement Element(ILayoutElement e) => e switch
        {
            LayoutAnchorable a => new XElement("LayoutAnchorable",
                new XAttribute("ContentId", a.ContentId ?? ""), new XAttribute("Title", a.Title ?? ""),
                new XAttribute("IsSelected", a.IsSelected), new XAttribute("CanClose", a.CanClose)),
            LayoutAnchorablePane p => Group("LayoutAnchorablePane", p.Orientation, p.DockWidth, p.DockHeight, p.Children, new XAttribute("Name", p.Name ?? "")),
            LayoutAnchorablePaneGroup g => Group("LayoutAnchorablePaneGroup", g.Orientation, g.DockWidth, g.DockHeight, g.Children),
            LayoutPanel p => Group("LayoutPanel", p.Orientation, p.DockWidth, p.DockHeight, p.Children),
            _ => throw new NotSupportedException(e.GetType().Name)
        };

        static XElement Group<T>(string name, Orientation o, GridLength w, GridLength h, IEnumerable<T> children, params object[] extra) where T : ILayoutElement
            => new(name, new XAttribute("Orientation", o), new XAttribute("DockWidth", Len(w)), new XAttribute("DockHeight", Len(h)),
                extra, children.Select(c => Element(c)));

        void Read(XDocument doc)
        {
            var root = new LayoutRoot();
            var panelElement = doc.Root?.Element("RootPanel");
            if (panelElement != null) root.RootPanel = (LayoutPanel)Build(panelElement);
            foreach (var a in doc.Root?.Element("Hidden")?.Elements("LayoutAnchorable") ?? [])
                if (Anchorable(a) is { } anchorable) root.Hidden.Add(anchorable);
            Manager.Layout = root;
        }

        static void Sizes<T>(LayoutGroup<T> g, XElement x) where T : class, ILayoutElement
        {
            g.Orientation = Enum.Parse<Orientation>((string)x.Attribute("Orientation") ?? "Horizontal");
            g.DockWidth = Len(x.Attribute("DockWidth"));
            g.DockHeight = Len(x.Attribute("DockHeight"));
        }

        ILayoutElement Build(XElement x)
        {
            switch (x.Name.LocalName)
            {
                case "LayoutPanel" or "RootPanel":
                    var panel = new LayoutPanel();
                    Sizes(panel, x);
                    foreach (var c in x.Elements()) if (Build(c) is ILayoutPanelElement pe) panel.Children.Add(pe);
                    return panel;
                case "LayoutAnchorablePaneGroup":
                    var group = new LayoutAnchorablePaneGroup();
                    Sizes(group, x);
                    foreach (var c in x.Elements()) if (Build(c) is ILayoutAnchorablePane ap) group.Children.Add(ap);
                    return group;
                case "LayoutAnchorablePane":
                    var pane = new LayoutAnchorablePane { Name = (string)x.Attribute("Name") };
                    Sizes(pane, x);
                    foreach (var c in x.Elements("LayoutAnchorable")) if (Anchorable(c) is { } a) pane.Children.Add(a);
                    return pane;
                default:
                    return null;
            }
        }

        /// <summary>An anchorable from XML, with the content the callback hands back; null when the callback cancels it.</summary>
        LayoutAnchorable Anchorable(XElement x)
        {
            var a = new LayoutAnchorable
            {
                ContentId = (string)x.Attribute("ContentId"),
                Title = (string)x.Attribute("Title"),
                IsSelected = (bool?)x.Attribute("IsSelected") ?? false,
                CanClose = (bool?)x.Attribute("CanClose") ?? true
            };
            var args = new LayoutSerializationCallbackEventArgs(a, null);
            LayoutSerializationCallback?.Invoke(this, args);
            if (args.Cancel) return null;
            a.Content = args.Content;
            return a;
        }
    }
}
