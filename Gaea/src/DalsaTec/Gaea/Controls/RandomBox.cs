/*
 * Edits an integer seed property on a target and keeps a menu of seeds to pick from. A left click
 * on the value button rolls a new random seed, a right click opens a popup for typing one, and the
 * menu offers the node's saved seeds (SeedMemory) and this control's recent seeds. Each of these
 * paths puts the seed into the button's Content and then calls RaiseChanged, which parses that
 * text, writes the property, rebuilds the menu and raises Changed. OnApplyTemplate must run first,
 * since it finds the template parts, hooks their handlers and creates the shared menu that
 * UpdateMenu fills.
 */
using Humanizer;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls;

internal class RandomBox : Control, IEditorControl
{
    public IPropable Target { get; set; }
    /// <summary>
    /// Null when Target is not a Node, in which case the saved-seeds section is left out of the
    /// menu.
    /// </summary>
    private Node NODE => Target as Node;
    public PropertyInfo Property { get; set; }
    public EditorBase Editor { get; set; }

    /// <summary>
    /// Recomputed from the control's width on every resize by RandomBox_SizeChanged.
    /// </summary>
    public Shrunken HasShrunk
    {
        get => (Shrunken)GetValue(HasShrunkProperty);
        set => SetValue(HasShrunkProperty, value);
    }

    public static readonly DependencyProperty HasShrunkProperty = DependencyProperty.Register("HasShrunk", typeof(Shrunken), typeof(RandomBox), new PropertyMetadata(Shrunken.None));

    public void SetDefault()
    {
        // Only a Node carries the metadata instance that the default is read from, so other
        // targets are left unchanged.
        if (Target is not Node node)
        {
            return;
        }

        // The default is only shown in the button; the property is not written and Changed is not
        // raised until RaiseChanged runs.
        PART_Textbox?.Content = Convert.ToInt32(Property.GetValue(node.Metadata.Instance));
    }

    public void RefreshFromTarget()
    {
        // Shows the target's current value without writing it back or raising Changed.
        PART_Textbox?.Content = Property.GetValue(Target).ToString();
    }

    public event IEditorControl.ChangedHandler Changed;

    public void RaiseChanged()
    {
        // Content that is not an int is not written back, but Changed is still raised.
        if (int.TryParse(PART_Textbox?.Content?.ToString(), out var content))
        {
            Property.SetValue(Target, content);
            UpdateMenu();
        }

        Changed?.Invoke(this);
    }

    /// <summary>
    /// Recent seeds live only in this control; duplicates are kept and only removed when the menu
    /// is shown.
    /// </summary>
    private List<int> LocalMemory = [];

    private Button PART_Textbox;
    /// <summary>
    /// Created once per control and reused each time the template is applied.
    /// </summary>
    private EditablePopup editablePopup = new EditablePopup(null);
    private ContextMenu PART_MemoryMenu;
    private Button PART_MenuButton;
    private TextBlock PART_Header;

    public RandomBox()
    {
        DefaultStyleKey = typeof(RandomBox);
    }

    /// <summary>
    /// Target and Property must be set before the template is applied, because OnApplyTemplate
    /// reads both.
    /// </summary>
    public RandomBox(IPropable node, PropertyInfo prop)
    {
        Target = node;
        Property = prop;
        DefaultStyleKey = typeof(RandomBox);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The handler is removed before it is added, so applying the template again does not hook
        // it twice.
        SizeChanged -= RandomBox_SizeChanged;
        SizeChanged += RandomBox_SizeChanged;

        PART_Textbox = GetTemplateChild("PART_Textbox") as Button;
        PART_MenuButton = GetTemplateChild("PART_MenuButton") as Button;
        PART_Header = GetTemplateChild("PART_Header") as TextBlock;

        if (PART_Header != null)
        {
            PART_Header.Text = Property.Name.Humanize(LetterCasing.Title);
        }

        // This reads the property before the null checks, so a null value throws.
        var text = Property.GetValue(Target).ToString();
        if (PART_Textbox != null)
        {
            PART_Textbox.Content = text;
            PART_Textbox.MouseRightButtonUp += PART_Textbox_MouseRightButtonUp;
            PART_Textbox.Click += PART_Textbox_Click;
        }

        // The popup is positioned relative to the value button and opens 4 units above it.
        editablePopup.PlacementTarget = PART_Textbox;
        editablePopup.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
        editablePopup.HorizontalOffset = 0;
        editablePopup.VerticalOffset = -4;
        editablePopup.MinWidth = 64;
        // ActualWidth is often 0 before layout; the right-click handler sets the width again with
        // 32 added.
        editablePopup.Width = PART_Textbox.ActualWidth;
        editablePopup.TextBox.FontFamily = (System.Windows.Media.FontFamily)FindResource("Font-Monospace");
        editablePopup.TextBox.FontSize = 16;
        editablePopup.EditSuccess += EditablePopup_EditSuccess;
        if (PART_MenuButton != null)
        {
            // A left click on the menu button opens the context menu that it shares with the value
            // button.
            PART_MenuButton.Click += (_, _) => PART_MenuButton.ContextMenu.IsOpen = true;
        }
        // The menu is created only once, so it survives the template being applied again.
        if (PART_MemoryMenu == null)
        {
            PART_MemoryMenu = new ContextMenu();
        }
        PART_Textbox.ContextMenu = PART_MemoryMenu;
        // Both buttons share one menu, so any rebuild shows up under both.
        PART_MenuButton.ContextMenu = PART_MemoryMenu;
        // Built here once so that the Add and Clear entries are present even before any seed is
        // remembered.
        UpdateMenu();
    }

    private void NewRandomSeed()
    {
        var rand = new Random();
        // The upper bound is exclusive, so seeds fall between 0 and 65535.
        var seed = rand.Next(0, 65536);

        // The seed is added before RaiseChanged, so the menu rebuilt there lists it.
        LocalMemory.Add(seed);

        if (PART_Textbox != null)
        {
            PART_Textbox.Content = seed.ToString();
            RaiseChanged();
        }
    }

    private void PART_Textbox_Click(object sender, RoutedEventArgs e)
    {
        NewRandomSeed();
    }

    private void EditablePopup_EditSuccess(object sender, string text)
    {
        var value = text.AsFloat();
        if (value.HasValue)
        {
            // Float input is rounded by Convert.ToInt32, so 2.5 becomes 2 and 3.5 becomes 4 under
            // banker's rounding.
            PART_Textbox.Content = Convert.ToInt32(value).ToString();
            RaiseChanged();
        }
    }

    private void PART_Textbox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The width is read when the popup opens, so it follows the button's current size.
        editablePopup.Width = PART_Textbox.ActualWidth + 32;
        // The popup is filled with the property's stored value, not with the button's text.
        editablePopup.ShowPopup(Property.GetValue(Target).ToString());
    }

    private void RandomBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Bucket boundaries are inclusive: a width of exactly 300 gives None, while 299 gives
        // Little.
        HasShrunk = e.NewSize.Width switch { >= 300 => Shrunken.None, >= 200 => Shrunken.Little, _ => Shrunken.Lot };
    }

    public void UpdateMenu()
    {
        if (PART_MemoryMenu == null)
        {
            return;
        }

        // The menu is rebuilt each time because the item handlers capture each seed value.
        PART_MemoryMenu.Items.Clear();

        // SeedMemory may be null here, since Add creates it only with ??=.
        if (NODE?.SeedMemory?.Any() == true)
        {
            // The saved seeds are copied to an array first, so the loop runs over a fixed list.
            var memory = NODE.SeedMemory.ToArray();
            PART_MemoryMenu.Items.Add(new MenuItem { Header = "Saved Seeds", IsEnabled = false });
            foreach (var seed in memory)
            {
                var item = new MenuItem
                {
                    Header = seed.ToString(),
                    Tag = seed
                };
                // Picking a saved seed goes through RaiseChanged, which writes the property and
                // rebuilds this menu.
                item.Click += (a, b) =>
                {
                    if (PART_Textbox != null)
                    {
                        PART_Textbox.Content = seed.ToString();
                        RaiseChanged();
                    }
                };
                PART_MemoryMenu.Items.Add(item);
            }
            PART_MemoryMenu.Items.Add(new Separator());
        }

        if (LocalMemory.Count > 0)
        {
            var header = new MenuItem
            {
                Header = "Recent Seeds",
                IsEnabled = false
            };
            PART_MemoryMenu.Items.Add(header);

            // Distinct keeps the order in which each seed first appeared, so a LocalMemory of 5,
            // 9, 5 lists 5 and then 9.
            foreach (var memory in LocalMemory.Distinct())
            {
                var item = new MenuItem
                {
                    Header = memory.ToString(),
                    Tag = memory,
                };
                item.Click += (_, _) =>
                {
                    if (PART_Textbox != null)
                    {
                        PART_Textbox.Content = memory.ToString();
                        RaiseChanged();
                    }
                };
                PART_MemoryMenu.Items.Add(item);
            }

            PART_MemoryMenu.Items.Add(new Separator());

        }

        // The Add and Clear entries are appended on every rebuild, below any seed sections.
        var add = new MenuItem
        {
            Header = "Add Current to Memory",
            Icon = "square-plus-2",
            BorderBrush = WPF.GetBrush(BrushName.Green)
        };
        add.Click += (a, b) =>
        {
            var text = PART_Textbox?.Content?.ToString();
            // Text that does not parse as an int is ignored, and nothing is saved.
            if (int.TryParse(text, out var seed))
            {
                // Seeds already in saved memory are skipped, so saved seeds stay unique.
                NODE.SeedMemory ??= [];
                if (!NODE.SeedMemory.Contains(seed))
                {
                    NODE.SeedMemory.Add(seed);
                    UpdateMenu();
                }
            }
        };
        PART_MemoryMenu.Items.Add(add);

        var clear = new MenuItem { Header = "Clear Memory" };
        // Only the node's saved seeds are cleared; the recent seeds in LocalMemory stay listed.
        clear.Click += (a, b) =>
        {
            NODE?.SeedMemory?.Clear();
            UpdateMenu();
        };

        PART_MemoryMenu.Items.Add(clear);
    }
}
