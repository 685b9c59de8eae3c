/*
 * A WPF graph element that shows one note as markdown, with a hover tooltip, a resize thumb and a
 * right-click menu for editing, recolouring and deleting. The bound Note object holds the lasting
 * state (text, size, type, colour, lock, position, index), and the element copies it into its
 * layout and viewers. OnApplyTemplate must run before Loaded, because Loaded uses the template
 * parts it captures. Double-click toggles between a fixed-size Simple note and an Expanded note
 * sized from Note.Size. Dragging the thumb writes the new size back into Note.Size.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Dialogs;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace DalsaTec.Gaea.UI.Graph.Elements;

public class NoteElement : Element, INotifyPropertyChanged
{
    #region Event Handlers - Methods

    /// <summary>
    /// Setup is done on Loaded rather than in the constructor because it needs Note and the
    /// template parts. The handlers are removed before being added, so a further Loaded does not
    /// add them twice.
    /// </summary>
    private void NoteElement_Loaded(object sender, RoutedEventArgs e)
    {
        // These values come from the stored size, but ChangeNoteType below replaces them with
        // 45x68 when the note is Simple.
        Width = Note.Size.X;
        Height = Note.Size.Y;
        // Null or empty name and text get defaults, which are written into the Note itself and not
        // just shown.
        if (string.IsNullOrEmpty(Note.Name)) Note.Name = "Note";
        if (string.IsNullOrEmpty(Note.Text)) Note.Text = "New note";

        NoteTextBlock.Text = Note.Text;
        if (NoteTooltipBorder != null) ((MdXaml.MarkdownScrollViewer)NoteTooltipBorder.Child).Text = Note.Text;

        AddContextMenu();
        SizeChanged -= NoteElement_SizeChanged;
        SizeChanged += NoteElement_SizeChanged;
        MouseEnter -= NoteElement_MouseEnter;
        MouseEnter += NoteElement_MouseEnter;
        ResizeThumb.DragDelta -= ResizeThumb_DragDelta;
        ResizeThumb.DragDelta += ResizeThumb_DragDelta;
        ctxNote.Opened += CtxNote_Opened;
        PreviewMouseDown -= NoteElement_PreviewMouseDown;
        PreviewMouseDown += NoteElement_PreviewMouseDown;
        LostFocus -= NoteElement_LostFocus;
        LostFocus += NoteElement_LostFocus;
        ChangeNoteType(Note.Type);
        // A null or empty colour string falls back to "Gray", which is then stored on the Note.
        if (Note.Color == null || !Note.Color.Any()) Note.Color = defaultColor;
        Background = ElementHelper.GetSwatch(Note.Color);
        MouseDoubleClick -= NoteElement_MouseDoubleClick;
        MouseDoubleClick += NoteElement_MouseDoubleClick;
    }

    /// <summary>
    /// The flag is set by any press inside the element and cleared once focus leaves it.
    /// </summary>
    private void NoteElement_LostFocus(object sender, RoutedEventArgs e) => AllowSelection = false;

    /// <summary>
    /// PreviewMouseDown tunnels, so this runs before any child such as the markdown viewer can
    /// handle the press.
    /// </summary>
    private void NoteElement_PreviewMouseDown(object sender, MouseButtonEventArgs e) => AllowSelection = true;

    private void NoteElement_MouseEnter(object sender, MouseEventArgs e)
    {
        // Only Simple notes refresh the tooltip markdown from Note.Text on hover.
        if (Note.Type != NoteType.Simple) return;

        if (NoteTooltipBorder != null) ((MdXaml.MarkdownScrollViewer)NoteTooltipBorder.Child).Text = Note.Text;
    }

    private void NoteElement_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The type is flipped on both the Note and the dependency property. ChangeNoteType then
        // applies the matching size.
        if (Note.Type == NoteType.Simple)
        {
            Note.Type = NoteType.Expanded;
            NoteType = NoteType.Expanded;
        }
        else
        {
            Note.Type = NoteType.Simple;
            NoteType = NoteType.Simple;
        }

        ChangeNoteType(NoteType);
    }

    #endregion

    #region Methods

    public override void OnApplyTemplate()
    {
        // GetTemplateChild returns null when the template has no part of that name; Loaded and
        // Refresh use NoteTextBlock without a null check.
        NoteTextBlock = (MdXaml.MarkdownScrollViewer)GetTemplateChild("MarkdownViewer");
        // The tooltip is found by the key "TooltipView" in the template's resources. When no such
        // key exists, FirstOrDefault yields a default entry whose Value is null, which is why
        // every tooltip access is null-checked.
        NoteTooltipBorder = (Border)Template.Resources.Cast<DictionaryEntry>().FirstOrDefault(resource => resource.Key.ToString() == "TooltipView").Value;
        ResizeThumb = (Thumb)GetTemplateChild("PART_ResizeThumb");
    }

    public void Refresh()
    {
        // Copies the current Note.Text into both viewers, as Loaded does.
        NoteTextBlock.Text = Note.Text;
        if (NoteTooltipBorder != null) ((MdXaml.MarkdownScrollViewer)NoteTooltipBorder.Child).Text = Note.Text;
    }

    private void ResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // A locked note ignores drags entirely, so neither its size nor its position changes.
        if (Note.Locked) return;
        // SizeChanged fires only after this step clears the flag again, so the new size is stored
        // below.
        IsSizeChanged = true;
        // Update the Width and Height of the Adorned UIElement  
        var designerItem = ResizeThumb.DataContext as Control;

        if (designerItem != null)
        {

            // Resizing goes ahead only when the thumb's DataContext is a NoteElement.
            if (designerItem is not NoteElement note) return;

            //Values will change, need to store first for consecutive calculations
            double deltaVertical;
            double deltaHorizontal;

            switch (ResizeThumb.VerticalAlignment)
            {
                case VerticalAlignment.Top:
                    // From the top edge, a positive change shrinks the note and moves its top down
                    // by the same amount, so the bottom edge stays put. The Min caps any shrink at
                    // ActualHeight - MinHeight. Example: height 200, min 50, drag down 180 gives
                    // delta 150, so top +150 and height 50.
                    deltaVertical = Math.Min(e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);
                    Canvas.SetTop(designerItem, Canvas.GetTop(designerItem) + deltaVertical);
                    note.Height -= deltaVertical;
                    break;
                case VerticalAlignment.Bottom:
                    // The change is negated because dragging the bottom edge down (+20) must grow
                    // the height, giving delta -20 and height +20. Dragging up is capped the same
                    // way as at the top.
                    deltaVertical = Math.Min(-e.VerticalChange, designerItem.ActualHeight - designerItem.MinHeight);
                    note.Height -= deltaVertical;
                    break;
            }

            switch (ResizeThumb.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    // Same logic as the top edge: the left position moves with the delta so the
                    // right edge stays fixed.
                    deltaHorizontal = Math.Min(e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);
                    Canvas.SetLeft(designerItem, Canvas.GetLeft(designerItem) + deltaHorizontal);
                    note.Width -= deltaHorizontal;
                    break;
                case HorizontalAlignment.Right:
                    deltaHorizontal = Math.Min(-e.HorizontalChange, designerItem.ActualWidth - designerItem.MinWidth);
                    note.Width -= deltaHorizontal;
                    break;
            }
            // ActualWidth/ActualHeight may not yet reflect the Width/Height just assigned, so
            // the assigned values are stored.
            Note.Size = new Float2((float)note.Width, (float)note.Height);
            // Marking the event handled stops the drag from bubbling further up.
            e.Handled = true;
            IsSizeChanged = false;
        }
    }

    private void NoteElement_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Actual size is recorded only while IsSizeChanged is set. SetNoteType clears the flag, so
        // the fixed Simple size never overwrites the stored Expanded size.
        if (IsSizeChanged) Note.Size = new Float2((float)ActualWidth, (float)ActualHeight);
    }

    private void AddContextMenu()
    {
        // A fresh menu is built on every call and replaces the one from the field initializer.
        ctxNote = new ContextMenu();
        MiEditNote = new MenuItem
        {
            Header = "Edit"
        };
        MiEditNote.Click += MiEditNote_Click;
        ctxNote.Items.Add(MiEditNote);

        MiColor = new MenuItem
        {
            Header = "Colors",
            Style = TryFindResource("BlueTheme") as Style
        };

        // This disabled item only labels the swatch panel that follows.
        var MiColors = new MenuItem
        {
            Header = "Colors",
            IsEnabled = false
        };
        ctxNote.Items.Add(MiColors);

        // Each swatch item needs 67 units including its 10-unit side margins, which is more than
        // the panel's 64, so every swatch wraps onto its own line.
        var colorsPanel = new WrapPanel()
        {
            Width = 64,
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(3)
        };
        var colorStyle = TryFindResource("BlueTheme") as Style;
        foreach (var item in ElementHelper.Swatches)
        {
            var colorMi = new MenuItem
            {
                Style = colorStyle,
                Tag = item,
                Margin = new Thickness(10, 10, 10, 10),
                Padding = new Thickness(10, 3, 10, 3),
                MinHeight = 47,
                Height = 47,
                Width = 47,
                Background = ElementHelper.GetSwatch(item)
            };
            colorsPanel.Children.Add(colorMi);
            colorMi.Click += MiColorMenuItem_Click;
        }
        ctxNote.Items.Add(colorsPanel);

        MiDeleteNote = new MenuItem
        {
            Header = "Delete"
        };
        MiDeleteNote.Click += MiDeleteNote_Click;

        ctxNote.Items.Add(MiDeleteNote);
        ctxNote.Items.Add(new Separator());
        ContextMenu = ctxNote;
    }

    private void MiDeleteNote_Click(object sender, RoutedEventArgs e)
    {
        Graph.ExecuteDelete();
    }

    private void MiEditNote_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem)) return;
        // The dialog receives this element and is shown modally, so the call blocks until it
        // closes.
        var window = new NoteWindow()
        {
            Note = this
        };
        _ = window.ShowDialog();
    }

    private void MiColorMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is MenuItem mi && mi.Tag != null)) return;

        // The chosen key is stored on the Note so it persists, and Loaded reapplies it. A Tag that
        // is not a string becomes a null colour.
        string tag = mi.Tag as string;
        Note.Color = tag;
        Background = ElementHelper.GetSwatch(Note.Color);
    }

    private void CtxNote_Opened(object sender, RoutedEventArgs e) { }

    internal void ChangeNoteType(NoteType noteType)
    {
        // Note.Type and the NoteType property are kept equal, so either one reflects the current
        // mode.
        Note.Type = noteType;
        NoteType = noteType;
        SetNoteType(Note.Type);
    }

    internal void SetNoteType(NoteType noteType)
    {
        switch (noteType)
        {
            // Simple notes always use 45x68, whatever Note.Size holds.
            case NoteType.Simple:
                IsSizeChanged = false;
                Width = 45;
                Height = 68;
                break;

            // Expanded notes take their size back from Note.Size, which the Simple branch leaves
            // untouched.
            case NoteType.Expanded:
                IsSizeChanged = false;
                Width = Note.Size.X;
                Height = Note.Size.Y;
                break;
        }
    }

    private void MiLock_Click(object sender, RoutedEventArgs e)
    {
        Note.Locked = miLock.IsChecked;
    }

    public void Select()
    {
        // The element becomes the graph's only selection. The previous SelectedItem is kept in
        // PreviousElement before being replaced.
        Graph.ClearAllSelection();
        Graph.PreviousElement = Graph.SelectedItem;
        Graph.SelectedItem = this;
        IsSelected = true;
        Graph.SelectedItems.Add(this);
    }

    internal void GoToLocation() => Graph.PanToElementLocation(this);

    #endregion

    #region Properties

    public override void SetGraphIndex(int graphIndex)
    {
        // The Note's index and the element's GraphIndex are set together so they stay equal.
        Note.Index = graphIndex;
        GraphIndex = graphIndex;
    }

    public override ElementType Type { get { return ElementType.Note; } }

    public GraphControl Graph
    {
        get { return (GraphControl)GetValue(GraphProperty); }
        set { SetValue(GraphProperty, value); }
    }

    public Note Note
    {
        get { return (Note)GetValue(NoteProperty); }
        set { SetValue(NoteProperty, value); }
    }

    public NoteType NoteType
    {
        get { return (NoteType)GetValue(NoteTypeProperty); }
        set { SetValue(NoteTypeProperty, value); }
    }

    public string NoteText
    {
        get { return (string)GetValue(NoteTextProperty); }
        set
        {
            // A binding or style that writes through SetValue skips this setter, so
            // PropertyChanged is raised only on direct CLR assignment.
            SetValue(NoteTextProperty, value);
            OnPropertyChanged(nameof(NoteText));
        }
    }
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        if (PropertyChanged == null) return;
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public string NoteName
    {
        get { return (string)GetValue(NoteNameProperty); }
        set
        {
            SetValue(NoteNameProperty, value);
            // This raises its own NoteNameChanged event and not PropertyChanged.
            OnNoteNameChanged(nameof(NoteName));
        }
    }

    public event PropertyChangedEventHandler NoteNameChanged;

    protected virtual void OnNoteNameChanged(string propertyName)
    {
        if (NoteNameChanged == null) return;
        NoteNameChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool AllowSelection
    {
        get { return (bool)GetValue(AllowSelectionProperty); }
        set { SetValue(AllowSelectionProperty, value); }
    }

    /// <summary>
    /// Copies the element's current Position into the Note so that the data model holds the
    /// placement.
    /// </summary>
    public override void UpdatePosition() => Note.Position = Position;
    #endregion
    #region Dependency Properties
    public static readonly DependencyProperty GraphProperty = DependencyProperty.Register("Graph", typeof(GraphControl), typeof(NoteElement), new PropertyMetadata(default(GraphControl)));

    public static readonly DependencyProperty NoteProperty = DependencyProperty.Register("Note", typeof(Note), typeof(NoteElement), new PropertyMetadata(null));

    /// <summary>
    /// New elements start as Simple until Loaded applies Note.Type.
    /// </summary>
    public static readonly DependencyProperty NoteTypeProperty = DependencyProperty.Register("NoteType", typeof(NoteType), typeof(NoteElement), new PropertyMetadata(NoteType.Simple));

    public static readonly DependencyProperty NoteTextProperty = DependencyProperty.Register("NoteText", typeof(string), typeof(NoteElement), new PropertyMetadata(null));

    public static readonly DependencyProperty NoteNameProperty = DependencyProperty.Register("NoteName", typeof(string), typeof(NoteElement), new PropertyMetadata(null));

    public static readonly DependencyProperty AllowSelectionProperty = DependencyProperty.Register("AllowSelection", typeof(bool), typeof(NoteElement), new PropertyMetadata(false));
    #endregion

    #region Default constructor and OnRender
    static NoteElement()
    {
        // Overriding the default style key makes WPF look up the theme style declared for
        // NoteElement instead of the base Element style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NoteElement), new FrameworkPropertyMetadata(typeof(NoteElement)));
    }

    public NoteElement()
    {
        // Loaded can fire again each time the element re-enters the visual tree, and the handler
        // runs its full setup every time.
        Loaded += NoteElement_Loaded;

    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // The shadow is drawn first so that the base rendering sits on top of it.
        DrawShadow(drawingContext); ;

        base.OnRender(drawingContext);
    }

    #endregion

    #region Fields

    public MdXaml.MarkdownScrollViewer NoteTextBlock;
    public Border NoteTooltipBorder;
    public Thumb ResizeThumb;
    internal MenuItem miLock, miOnlyText, MiColor, MiEditNote, MiDeleteNote;
    public ContextMenu ctxNote = new ContextMenu();
    public bool EditMode = false;
    /// <summary>
    /// This flag lets NoteElement_SizeChanged write ActualWidth and ActualHeight into Note.Size.
    /// ResizeThumb_DragDelta sets it and SetNoteType clears it.
    /// </summary>
    internal bool IsSizeChanged = false;
    private const string defaultColor = "Gray";
    #endregion

    #region Events Declarations
    public delegate void MoveCompletedHandler(NoteElement sender);
    #endregion

    #region RaiseEvent - Event Accessors - Event trigger virtual methods
    public event MoveCompletedHandler MoveCompleted;

    /// <summary>
    /// The lock state is read from the Note; the element keeps no copy of its own.
    /// </summary>
    public override bool Locked => Note.Locked;

    internal virtual void RaiseMoveCompleted()
    {
        // Copying the delegate to a local means the null check and the call use the same
        // subscriber list.
        MoveCompletedHandler moveCompleted = MoveCompleted;
        if (moveCompleted == null) return;
        moveCompleted(this);
    }


    #endregion
}
