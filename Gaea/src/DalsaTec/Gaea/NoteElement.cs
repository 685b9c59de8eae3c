/*
 * A WPF graph element that shows a Note model either as a resizable markdown panel or as a small
 * icon whose markdown appears in a tooltip. OnApplyTemplate fetches the template parts. The Loaded
 * handler then sizes the element from Note.Size, fills in a default name and markdown, builds the
 * context menu and hooks the mouse, size and resize-thumb handlers. Edits flow back into the Note:
 * resizing writes Note.Size, the menu writes Note.Color and Note.IsLocked, and a double-click
 * toggles Note.Type. Note must be set before the element loads, because the handlers read it
 * without a null check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using GongSolutions;
using DalsaTec.Gaea.Dialogs;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea{
    /// <summary>
    /// Despite implementing INotifyPropertyChanged, only the NoteText setter raises
    /// PropertyChanged; NoteName reports through its own NoteNameChanged event.
    /// </summary>
    public class NoteElement : Element, INotifyPropertyChanged{

        /// <summary>
        /// These three parts are null until OnApplyTemplate runs; the tooltip border comes from the
        /// template's resources, not its visual tree.
        /// </summary>
        public MdXaml.MarkdownScrollViewer NoteTextBlock;
        public Border NoteTooltipBorder;
        public Thumb ResizeThumb;
        internal MenuItem miLock;
        internal MenuItem miOnlyText;
        internal MenuItem MiColor;
        internal MenuItem MiEditNote;
        internal MenuItem MiDeleteNote;
        public bool EditMode;
        /// <summary>
        /// Used when the note has no color on load; it is resolved to a brush through
        /// ElementHelper.GetSwatch.
        /// </summary>
        private const string defaultColor = "Swatch-Brass";

        /// <summary>
        /// AddContextMenu replaces this instance on every Loaded.
        /// </summary>
        public ContextMenu ctxNote = new ContextMenu();

        public event PropertyChangedEventHandler  PropertyChanged;
        protected virtual void OnPropertyChanged( string propertyName ){
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        /// <summary>
        /// Raised only by the NoteName CLR setter, with "NoteName" as the property name.
        /// </summary>
        public event PropertyChangedEventHandler NoteNameChanged;
        protected virtual void OnNoteNameChanged( string propertyName ){
            NoteNameChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
        public delegate void MoveCompletedHandler( NoteElement sender );
        /// <summary>
        /// Raised through RaiseMoveCompleted with this element as the sender.
        /// </summary>
        public event MoveCompletedHandler MoveCompleted;
        internal virtual void RaiseMoveCompleted()
        {
            MoveCompleted?.Invoke(this);
        }

        public static readonly DependencyProperty GraphProperty = DependencyProperty.Register("Graph", typeof(GraphControl), typeof(NoteElement), new PropertyMetadata(null));
        public static readonly DependencyProperty NoteProperty = DependencyProperty.Register("Note", typeof(Note), typeof(NoteElement), new PropertyMetadata(null));
        /// <summary>
        /// A new element starts in Icon mode until Loaded applies the stored Note.Type.
        /// </summary>
        public static readonly DependencyProperty NoteTypeProperty = DependencyProperty.Register("NoteType", typeof(NoteType), typeof(NoteElement), new PropertyMetadata(NoteType.Icon));
        public static readonly DependencyProperty NoteTextProperty = DependencyProperty.Register("NoteText", typeof(string), typeof(NoteElement), new PropertyMetadata(null));
        public static readonly DependencyProperty NoteNameProperty = DependencyProperty.Register("NoteName", typeof(string), typeof(NoteElement), new PropertyMetadata(null));

        public GraphControl Graph{
            get => (GraphControl)GetValue(GraphProperty);
            set => SetValue(GraphProperty, value);
        }

        public Note Note{
            get => (Note)GetValue(NoteProperty);
            set => SetValue(NoteProperty, value);
        }

        public NoteType NoteType{
            get => (NoteType)GetValue(NoteTypeProperty);
            set => SetValue(NoteTypeProperty, value);
        }

        /// <summary>
        /// The notification fires only through this CLR setter; values written with SetValue or by
        /// a binding update the dependency property without raising PropertyChanged.
        /// </summary>
        public string NoteText{
            get => (string)GetValue(NoteTextProperty);
            set {
                SetValue(NoteTextProperty, value) ;
                OnPropertyChanged("NoteText");
            }
        }

        public string NoteName{
            get => (string)GetValue(NoteNameProperty);
            set {
                SetValue(NoteNameProperty, value) ;
                OnNoteNameChanged("NoteName");
            }

        }

        #region Overrides

        /// <summary>
        /// Keeps the model's graph index and the element's own index equal.
        /// </summary>
        public override void SetGraphIndex( int graphIndex ){
            Note.GraphIndex = graphIndex;
            GraphIndex      = graphIndex;
        }

        public override ElementType Type{
            get{ return ElementType.Container;}
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Links the element to the default style keyed by its type, which supplies the PART_
        /// template parts that OnApplyTemplate looks up.
        /// </summary>
        static NoteElement()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NoteElement), new FrameworkPropertyMetadata(typeof(NoteElement)));
        }

        public NoteElement() {
            Loaded += NoteElement_Loaded;
        }

        #endregion

        #region Overrides
        /// <summary>
        /// The shadow is drawn first so the base content paints over it.
        /// </summary>
        protected override void OnRender( DrawingContext drawingContext ){
            DrawShadow( drawingContext );
            base.OnRender( drawingContext );
        }

        private void NoteElement_Loaded( object sender,RoutedEventArgs e ){
            // This sets the OnlyText size; ChangeNoteType below overrides it with 60x35 when the
            // stored type is Icon.
            var size = Note .Size;
            Width    = size.X;
            Height   = size.Y;
            if( Note.Name == null || string.IsNullOrEmpty( Note .Name ) )
                Note .Name = "Note";

            if( Note .Markdown == null || string .IsNullOrEmpty ( Note .Markdown ) )
                Note .Markdown = "This is a Note, can be used to describe details";

            // update the alt text
            NoteTextBlock .Markdown     = Note .Markdown;
            // The as-cast leaves scrollView null when the border is missing or holds another
            // control, and the tooltip is then skipped.
            var scrollView              = NoteTooltipBorder ?.Child as MdXaml.MarkdownScrollViewer;
            if( scrollView != null )
                scrollView .Markdown    = Note .Markdown;

            // The menu is rebuilt and handlers are attached on every Loaded. Each handler is
            // detached first, so it is attached only once however often the element loads.
            AddContextMenu();
            // ctxNote was just replaced by a new menu, so this subscription does not stack on an
            // earlier menu.
            ctxNote.Opened += CtxNote_Opened;

            SizeChanged             -= NoteElement_SizeChanged;
            MouseDoubleClick        -= NoteElement_MouseDoubleClick;
            ResizeThumb .DragDelta  -= ResizeThumb_DragDelta;
            MouseEnter              -= NoteElement_MouseEnter;
            SizeChanged             += NoteElement_SizeChanged;
            MouseDoubleClick        += NoteElement_MouseDoubleClick;
            ResizeThumb .DragDelta  += ResizeThumb_DragDelta;
            MouseEnter              += NoteElement_MouseEnter;

            // This must run after the handlers are attached; it also clears IsSizeChanged so the
            // resize does not overwrite Note.Size.
            ChangeNoteType( Note .Type );
            if( string.IsNullOrEmpty( Note .Color ) )
                Note .Color = defaultColor;
            var swatch              = ElementHelper .GetSwatch( Note .Color );
            Background = swatch;
        }

        /// <summary>
        /// Only Icon mode shows the markdown in a tooltip, so other modes return at once.
        /// </summary>
        private void NoteElement_MouseEnter( object sender,MouseEventArgs e ){
            if( Note .Type != NoteType .Icon )
                return;
            // if its in minimalistic mode, update the Markdown in case the user updated the markdown/comment
            if( NoteTooltipBorder == null )
                return;

            // Unlike Loaded, this is a direct cast and throws if the border's child is not a
            // MarkdownScrollViewer.
            var scrollView              = (MdXaml.MarkdownScrollViewer)NoteTooltipBorder .Child;
            scrollView .Markdown        = Note .Markdown;

        }

        /// <summary>
        /// Double-click flips between Icon and OnlyText; ChangeNoteType then resizes to 60x35 or
        /// back to Note.Size.
        /// </summary>
        private void NoteElement_MouseDoubleClick( object sender,MouseButtonEventArgs e ){
            if( Note .Type == NoteType .Icon ){
                Note .Type = NoteType .OnlyText;
                NoteType = NoteType .OnlyText;
            }
            else{
                Note .Type = NoteType .Icon;
                NoteType = NoteType .Icon;
            }
            ChangeNoteType( NoteType );
        }

        public override void OnApplyTemplate() {
            // FindName returns null when a part is absent from the template.
            NoteTextBlock          = (MdXaml.MarkdownScrollViewer)Template.FindName("PART_NoteText", this);
            // Finds the border by resource key; if no key matches, FirstOrDefault yields a default
            // entry whose Value is null, so the field becomes null.
            NoteTooltipBorder       = (Border)Template.Resources
                                                        .Cast<System.Collections.DictionaryEntry>()
                                                        .FirstOrDefault( resource => resource.Key.ToString() == "PART_ToolTipBorder" ).Value;
            ResizeThumb             = (Thumb)Template.FindName("PART_Thumb", this);
        }

        /// <summary>
        /// Pushes Note.Markdown into both the panel viewer and the tooltip viewer; the tooltip is
        /// skipped when no border was found.
        /// </summary>
        public void Refresh(){
            NoteTextBlock .Markdown     = Note .Markdown;
            if( NoteTooltipBorder == null )
                return;

            var scrollView              = (MdXaml.MarkdownScrollViewer)NoteTooltipBorder .Child;
            scrollView .Markdown        = Note .Markdown;
        }

        #endregion

        #region EventHandlers

        /// <summary>
        /// Set true only while a drag step is handled and cleared by SetNoteType; SizeChanged
        /// copies the size into Note.Size only while it is true.
        /// </summary>
        internal bool IsSizeChanged;

        private void ResizeThumb_DragDelta( object sender,DragDeltaEventArgs e ){
            // A locked note ignores resize drags.
            if( Note .IsLocked )
                return;
            
            IsSizeChanged = true;
            // The thumb's DataContext must be a NoteElement; other data contexts leave the size
            // untouched.
            if (ResizeThumb.DataContext is Control resizeThumbDataContextControl)
            {

                // ensure this really is from NoteElement, otherwise we can't resize it
                if( resizeThumbDataContextControl is not NoteElement noteElement )
                    return;
      
                double deltaVertical;
                double deltaHorizontal;

                // Example for a bottom thumb: ActualHeight 100, MinHeight 70, drag up 50
                // (VerticalChange -50) gives Min(50, 30) = 30, so Height becomes 70; dragging down
                // 30 gives -30 and Height grows by 30.
                switch (ResizeThumb.VerticalAlignment)
                {
                    case VerticalAlignment.Bottom:
                        deltaVertical = Math.Min(-e.VerticalChange, resizeThumbDataContextControl.ActualHeight - resizeThumbDataContextControl.MinHeight);
                        noteElement.Height -= deltaVertical;
                        break;

                    // A top thumb moves Canvas.Top by the same amount that it removes from Height,
                    // so the bottom edge stays in place.
                    case VerticalAlignment.Top:
                        deltaVertical = Math.Min(e.VerticalChange, resizeThumbDataContextControl.ActualHeight - resizeThumbDataContextControl.MinHeight);
                        Canvas.SetTop(resizeThumbDataContextControl, Canvas.GetTop(resizeThumbDataContextControl) + deltaVertical);
                        noteElement.Height -= deltaVertical;
                        break;
                    default:
                        break;
                }

                switch (ResizeThumb.HorizontalAlignment)
                {
                    // A left thumb shifts Canvas.Left and shrinks Width by the same delta, so the
                    // right edge stays fixed; the Min clamp stops Width going below MinWidth.
                    case HorizontalAlignment.Left:
                        deltaHorizontal = Math.Min(e.HorizontalChange, resizeThumbDataContextControl.ActualWidth - resizeThumbDataContextControl.MinWidth);
                        Canvas.SetLeft(resizeThumbDataContextControl, Canvas.GetLeft(resizeThumbDataContextControl) + deltaHorizontal);
                        noteElement.Width -= deltaHorizontal;
                        break;

                    case HorizontalAlignment.Right:
                        deltaHorizontal = Math.Min(-e.HorizontalChange, resizeThumbDataContextControl.ActualWidth - resizeThumbDataContextControl.MinWidth);
                        noteElement.Width -= deltaHorizontal;
                        break;
                    default:
                        break;
                }

                // Stores the requested Width and Height, not the Actual sizes, as the note's size;
                // Handled keeps the drag from bubbling further.
                Note .Size = new Float2( (float)Width, (float)Height );
                e.Handled  = true;
                IsSizeChanged = false;
            }
        }

        /// <summary>
        /// Skips size changes not caused by a drag step, such as the mode switch in SetNoteType.
        /// </summary>
        private void NoteElement_SizeChanged( object sender,SizeChangedEventArgs e ){
            if( IsSizeChanged is false )
                return;
            Note .Size = new Float2( (float)Width, (float)Height );
        }

        /// <summary>
        /// Builds a new menu on each call and installs it as this element's ContextMenu.
        /// </summary>
        private void AddContextMenu(){
            ctxNote = new ContextMenu();

            // MiEditNote
            MiEditNote                  = new MenuItem
            {
                Header = "Edit Note",
            };

            MiEditNote.Click += MiEditNote_Click;
            ctxNote.Items.Add(MiEditNote);

            // MiColor
            MiColor                     = new MenuItem(){
                Header  = "Color",
                Style   = FindResource("ColorSwatchMenu") as Style
            };


            // A disabled item that serves as a "Color" label above the swatch panel.
            var miItems                 = new MenuItem
            {
                Header = "Color",
                IsEnabled = false
            };
            ctxNote.Items.Add(miItems);

            // Each swatch is 20 wide plus 2 margin on each side, 24 in all, so a 150-wide panel
            // fits six per row.
            var wrapPanel               = new WrapPanel
            {
                Width = 150,
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0)
            };

            var style                   = FindResource("ColorSwatchMenu") as Style;
            // The swatch name goes in Tag; MiColorMenuItem_Click reads it back to set Note.Color.
            foreach (var swatchColor in ElementHelper.Swatches){
                var submi               = new MenuItem
                {
                    Style    = style,
                    Padding = new Thickness( 2, 0, 2, 0 ),
                    Margin  = new Thickness( 2, 2, 2, 2 ),
                    MinWidth = 20,
                    Width   = 20,
                    Height  = 20,
                    Background = ElementHelper.GetSwatch( swatchColor ),
                    Tag     = swatchColor
                };
                
                wrapPanel.Children.Add( submi );

                submi.Click += MiColorMenuItem_Click;
            }
            
            ctxNote.Items.Add(wrapPanel);

            // MiDeleteNote
            MiDeleteNote                     = new MenuItem
            {
                Header = "Delete Note"
            };

            MiDeleteNote.Click += MiDeleteNote_Click;
            ctxNote.Items.Add(MiDeleteNote);

            // miLock: sets the note's lock flag (Note.IsLocked).
            miLock = new MenuItem { Header = "Lock", IsCheckable = true, IsChecked = Note.IsLocked };
            miLock.Click += MiLock_Click;
            ctxNote.Items.Add(miLock);
            ctxNote.Items.Add(new Separator());

            ContextMenu                 = ctxNote;
        }

        /// <summary>
        /// Deletion goes through the graph's ExecuteDelete; the project is then flagged modified
        /// and the note change announced.
        /// </summary>
        private void MiDeleteNote_Click(object sender,RoutedEventArgs e){
            Graph .ExecuteDelete();
            ProjectSession.MarkModified();
            NodeGraphHub.RaiseNoteChanged(Note);
        }

        private void MiEditNote_Click( object sender,RoutedEventArgs e ){
            if ( sender is MenuItem )
            {
                // Opens the editor modally, passing this element as its Note.
                var noteWindow = new NoteWindow {Note = this };
                noteWindow .ShowDialog();
            }
        }

        private void MiColorMenuItem_Click( object sender,RoutedEventArgs e){
            // Clicks from items without a Tag, such as non-swatch items, are ignored.
            if( !( sender is MenuItem miItem ) )
                return;
            if( miItem .Tag == null )
                return;
            var swatchName = miItem .Tag as string;
            Note .Color = swatchName ;
            var swatch  = ElementHelper .GetSwatch( Note .Color );
            Background = swatch;
            // Color changes and deletes both mark the project modified and announce the note
            // change, so other views pick them up.
            ProjectSession.MarkModified();
            NodeGraphHub.RaiseNoteChanged(Note);
        }

        private void CtxNote_Opened( object sender,RoutedEventArgs e )
        {
        }

        #endregion

        #region Methods
        /// <summary>
        /// The element's lock state mirrors the note's IsLocked flag.
        /// </summary>
        public override bool Locked => Note .IsLocked;

        /// <summary>
        /// Writes the type to both the model and the dependency property before resizing;
        /// SetNoteType only resizes.
        /// </summary>
        internal void ChangeNoteType( NoteType noteType ){
            Note .Type = noteType;
            NoteType = noteType;
            SetNoteType( Note .Type );
        }

        internal void SetNoteType( NoteType noteType ){
            // IsSizeChanged is cleared first so the SizeChanged from this resize does not write
            // 60x35 into Note.Size, which must keep the OnlyText size; other type values leave the
            // size unchanged.
            switch( noteType ){
                case NoteType.Icon:
                    IsSizeChanged = false;
                    Width = 60;
                    Height = 35;
                    break;
                case NoteType.OnlyText:
                    IsSizeChanged = false;
                    Width = Note .Size .X;
                    Height = Note .Size .Y;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Because the item is checkable, IsChecked has already toggled when Click fires, so it
        /// holds the new lock state.
        /// </summary>
        private void MiLock_Click( object sender,RoutedEventArgs e ){
            Note .IsLocked = miLock .IsChecked;
        }

        /// <summary>
        /// Order matters: PreviousElement is read from Selection.Current before the selection is
        /// cleared with clearCurrent false and this element is added; the note is then shown in the
        /// properties view.
        /// </summary>
        public void Select()
        {
            Graph.ClearAllSelection();
            IsSelected = true;
            Graph.PreviousElement = Graph.Selection.Current;
            Graph.Selection.Clear(clearCurrent: false);
            Graph.Selection.Add(this);
            Focus();
            PropertiesView.EditNote(Note);
        }

        internal void GoToLocation(){
            // Pans the graph view to this element's location.
            Graph.PanToElementLocation( this );
        }

        /// <summary>
        /// Copies the element's position into the model so that Note.Position matches the position
        /// shown.
        /// </summary>
        public override void UpdatePosition()
        {
            Note .Position = Position;
        }
    }
}
