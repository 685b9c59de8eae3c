/*
 * Builds the node-search popup list: typed criteria are matched against node metadata and presets,
 * ranked, and turned into menu items that the Base control shows. Items beyond OverflowThreshold
 * go into an overflow submenu. Search normalises the criteria and SearchMetadata picks a source
 * set (port-specific suggestions, top-used nodes or non-Advanced metadata) and ranks the matches.
 * PopulateItems then clears the list and builds one item per result through CreateItem. Enter,
 * click and comma either raise a single selection or, once multi-select is on, collect
 * delimiter-separated names in the search box and resolve them all together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Extensions;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.UI.Presets;

namespace DalsaTec.Gaea.UI.Controls
{
    public class NodeSearchManager : SearchManager
    {
        private readonly bool ShowFamilyName;
        /// <summary>
        /// The brushes and font are fetched from application resources by PopulateItems on each
        /// call and read by the item builders.
        /// </summary>
        private Brush labelFamily;
        private Brush labelEmphasis;
        private Brush labelPreset;
        private FontFamily monoFamily;
        /// <summary>
        /// The source set SearchMetadata filters. It is reassigned on each call, except when port
        /// suggestions are returned directly.
        /// </summary>
        private IEnumerable<NodeMetadata> collection;
        /// <summary>
        /// Non-Advanced metadata, built lazily on the first search and reused by later searches.
        /// </summary>
        private IEnumerable<NodeMetadata> metadataCollection;
        /// <summary>
        /// Suggestions shown for empty criteria when no connection is being dragged. They are
        /// filled once, in the constructor.
        /// </summary>
        private IEnumerable<NodeMetadata> topUsedNodes;

        public NodeSearchManager()
        {
            Mode = SearchItemType.Nodes;

            ShowFamilyName = User.Options.ShowFamilyName;

            try
            {
                // Usage statistics drive the suggestions only once some node has been used more
                // than 105 times, giving the 42 most used; otherwise the user's favorites are
                // shown without duplicates. The projection is materialised here, so a missing key
                // surfaces in this block.
                topUsedNodes = StatisticsData.NodeUsage is not null && StatisticsData.NodeUsage.Values.Max() > 105 ? StatisticsData.NodeUsage.OrderByDescending(x => x.Value).Take(42).Select(x => Metadata[x.Key]).ToArray() : User.Options.Favorites.Select(favorite => Metadata[favorite]).Distinct().ToArray();
            }
            catch (Exception e)
            {
                // Fallback used when the statistics or favorites lookup throws, for example on a
                // key missing from Metadata: a fixed set of node names.
                topUsedNodes = new[] { "Rivers", "Blur", "Terrace", "Erosion", "Slump", "Tiles" }.Select(favorite => Metadata[favorite]).Distinct();
            }
        }

        public override void Search(string criteria)
        {
            // In multi-select mode only the last delimiter-separated entry is searched, so names
            // already chosen are not matched again. Empty entries are dropped, so text ending in
            // the delimiter searches the last completed name.
            string search = IsMultiSelect && criteria.Contains(CRITERIA_DELIMITER) ? criteria.Split(CRITERIA_DELIMITER, StringSplitOptions.RemoveEmptyEntries).Last() : criteria.ToLowerInvariant();
            var found = SearchMetadata(search.Trim());

            // PopulateItems is the only place that clears the list, so it runs even with no match.
            if (found != null) PopulateItems(found);
        }

        private FoundItem[] SearchMetadata(string searchText)
        {
            metadataCollection ??= Metadata.Values.Where(m => m.NodeType != NodeType.Advanced);

            bool showAllNodes = false;
            // A leading ? is stripped, and it switches the ranking below so that macros are listed
            // first.
            if (searchText.StartsWith("?"))
            {
                showAllNodes = true;
                searchText = searchText[1..];
            }

            if (searchText == string.Empty)
            {
                // While a connection is dragged from a port, empty criteria show the suggestions
                // the theme filter lists for that node and port. These come as names joined by ::,
                // are kept in that order and are not sorted by usage.
                if (Base.SearchType == 1 && Base.Graph.FromNode != null)
                {
                    try
                    {
                        return AppTheme.Nodes.Filter.Read(Base.Graph.FromNode.Node.Name, Base.Graph.FromPort)
                            .Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries).Select(x => Metadata[x])
                            .Select(x => new FoundItem(x))
                            .ToArray();
                    }
                    catch (Exception e)
                    {
                        // A missing filter entry or an unknown name lands here, and the search
                        // falls back to the non-Advanced metadata.
                        if (Configuration.CoreService.IsUsingNodeBrowserFilter())
                        {
                            metadataCollection = metadataCollection.Where(m => m.NodeType != NodeType.Advanced);
                        }
                        collection = metadataCollection;
                    }
                }
                else
                {
                    collection = topUsedNodes;
                }
            }
            else if (Configuration.CoreService.IsUsingNodeBrowserFilter())
            {
                metadataCollection = metadataCollection.Where(m => m.NodeType != NodeType.Advanced);
                collection = metadataCollection;
            }
            else
            {
                collection = metadataCollection;
            }

            // Empty criteria list the whole chosen set, most used first.
            if (searchText == string.Empty)
                return collection.Select(x => new FoundItem(x)).OrderByDescending(x => x.Usage).ToArray();

            var search = new List<FoundItem>();
            // Nodes and presets are searched in separate blocks, so a failure in one is logged and
            // the other still adds its results.
            try
            {
                // Only Name is lowercased before comparing; the other fields are compared as they
                // are stored, so a match on them against lowercased criteria depends on their own
                // case.
                search.AddRange(collection.Where(x => x.GetSearchName().Contains(searchText) || x.GetNodeName().Contains(searchText) || x.Name.ToLowerInvariant().Contains(searchText) || x.GetSearchKeywords().Any(y => y.Contains(searchText)) || x.GetSearchFamily().Contains(searchText))
                    .Select(x => new FoundItem(x)));
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to search Nodes");
                Debug.WriteLine(e.Message);
            }

            try
            {
                search.AddRange(PresetService.Presets.Where(x => x.Name.Contains(searchText) || x.ShortCode.Contains(searchText) || x.Name.ToLowerInvariant().Contains(searchText) || x.ApplicableType.Contains(searchText) || x.SearchName.Contains(searchText))
                    .Select(x => new FoundItem(x)));
            }
            catch (Exception e)
            {
                Debug.WriteLine("Failed to search Presets");
                Debug.WriteLine(e.Message);
            }

            // Each key is a bool sorted descending, so true ranks first and later keys only break
            // ties. For example, an item whose search words contain the text outranks one whose
            // lowercased name merely starts with it, and Usage decides among items equal on every
            // earlier key.
            return showAllNodes ? search.OrderByDescending(x => x.Type == SearchItemType.Macro)
                    .ThenByDescending(x => x.Name.Contains(searchText) || x.Shortcode.Contains(searchText))
                    .ThenByDescending(x => x.SearchWords.Any(y => y.Contains(searchText)))
                    .ThenByDescending(y => y.Name.ToLowerInvariant().StartsWith(searchText))
                    .ThenByDescending(x => x.Usage).ToArray()
                : search.OrderByDescending(x => x.Name.Contains(searchText) || x.Shortcode.Contains(searchText))
                    .ThenByDescending(x => x.SearchWords.Any(y => y.Contains(searchText)))
                    .ThenByDescending(y => y.Name.ToLowerInvariant().StartsWith(searchText))
                    .ThenByDescending(x => x.Usage).ToArray();
        }

        public void PopulateItems(FoundItem[] found)
        {
            Base.ClearSearchList();

            // With no results the list stays cleared and no resources are looked up.
            if (found.Length == 0) return;

            // The item builders read these fields, so they must be loaded before CreateItem runs
            // below.
            labelFamily = (Brush)Application.Current.FindResource("GaeaLabelFamilyColor");
            labelPreset = (Brush)Application.Current.FindResource("GaeaLabelPresetColor");
            labelEmphasis = (Brush)Application.Current.FindResource("MahApps.Brushes.AccentBase");
            monoFamily = (FontFamily)Application.Current.FindResource("FontFamily.Mono");

            var index = 0;
            for (var i = 0; i < found.Length; i++)
            {
                FoundItem item = found[i];
                MenuItem menuItem = CreateItem(item);
                // Null items, which are presets whose ApplicableType has no metadata, are skipped
                // and do not count towards the overflow index.
                if (menuItem == null) continue;
                index++;
                menuItem.Click += SearchItem_Click;

                // The index is 1-based, so with a threshold of N the first N items go straight
                // into the list and the rest go to the overflow submenu. That submenu is added to
                // the list once, at the first overflowing item.
                if (index > OverflowThreshold)
                {
                    if (!Base.HasOverflow)
                    {
                        Base.Items.Add(Base.OverflowMenuItem);
                        Base.HasOverflow = true;
                    }
                    Base.OverflowMenuItem.Items.Add(menuItem);
                }
                else
                {
                    Base.Items.Add(menuItem);
                }
            }
        }

        private void SearchItem_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete || sender as FrameworkElement == null) return;

            Debug.WriteLine("Deleting Node");

            FoundItem parent = (Base.Items[0] as MenuItem)?.Tag as FoundItem;
            IsMultiSelect = true;
            AddSelection(Base.SearchTextBox.Text, parent);

            e.Handled = true;

            MenuItem menuItem = Base.OverflowMenuItem;
            if (menuItem != null && !menuItem.HasItems) Base.SearchTextBox.Clear();
        }

        private void SearchItem_Click(object sender, RoutedEventArgs e)
        {
            FoundItem parent = null;

            // In multi-select the clicked item replaces the segment being typed, and every
            // collected name is then resolved at once.
            if (IsMultiSelect)
            {
                MenuItem menuItem = sender as MenuItem;
                if (menuItem != null && menuItem.Tag != null)
                {
                    parent = (FoundItem)menuItem.Tag;
                }
                EnterKeyAction(Base.SearchTextBox.Text, parent);
                return;
            }

            // Outside multi-select the click raises a single selection from the item's Tag.
            Base.RaiseItemSelected(new FoundItem[] { (sender as MenuItem)?.Tag as FoundItem });
        }

        public MenuItem CreateItem(FoundItem item)
        {
            // Presets and macros get their own layouts; every other type is built as a node.
            return item.Type switch
            {
                SearchItemType.Presets => CreatePresetMenuItem(item),
                SearchItemType.Macro => CreateMacroMenuItem(item),
                _ => CreateNodeMenuItem(item)
            };
        }

        private MenuItem CreatePresetMenuItem(FoundItem item)
        {
            // Returning null lets PopulateItems skip presets whose target node type is unknown.
            if (Metadata.ContainsKey(item.Preset.ApplicableType) == false) return null;

            NodeMetadata md = Metadata[item.Preset.ApplicableType];
            var panel = new DockPanel();
            TextBlock textBlock, family, name;

            family = new TextBlock
            {
                FontSize = 13,
                Text = md.GetNodeName(),
                Foreground = labelPreset,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(3, 9, 3, 3),
            };

            textBlock = new TextBlock
            {
                FontSize = 15,
                Text = item.Name,
                Foreground = labelEmphasis
            };

            name = new TextBlock
            {
                FontSize = 13,
                Text = AppTheme.Strings.Utility.PadRight(6, '◦'),
                Foreground = AppTheme.Utility.GetFormatter(),
                FontStyle = FontStyles.Italic,
                FontFamily = monoFamily,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(42, 10, 80, 3)
            };

            // A DockPanel lays out its children in insertion order and the last child fills the
            // remaining space. The title is added last, so it takes the middle between the
            // left-docked text and the right-docked node name.
            panel.Children.Add(name);
            panel.Children.Add(family);
            panel.Children.Add(textBlock);
            DockPanel.SetDock(family, Dock.Right);
            DockPanel.SetDock(name, Dock.Left);

            return new MenuItem
            {
                DataContext = panel,
                Icon = User.Options.ShowIconsInSearchResults ? md.GetSVGPath() : null,
                Background = User.Options.ShowIconsInSearchResults ? Base.GetNodeBrush(md.NodeType) : null,
                Tag = item,
                FontWeight = FontWeights.Bold,
                ToolTip = item.Preset.Description,
                Style = (Style)Application.Current.FindResource("GSearchMenuItem")
            };
        }

        private MenuItem CreateNodeMenuItem(FoundItem item)
        {
            NodeMetadata md = item.Metadata;
            var panel = new DockPanel();
            TextBlock textBlock, family;

            family = new TextBlock
            {
                FontSize = 13,
                Text = md.GetFamilyName(),
                Foreground = labelFamily,
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(3, 9, 3, 3),
            };

            textBlock = new TextBlock
            {
                FontSize = 15,
                Text = md.Node.Name,
                Foreground = labelEmphasis
            };

            if (md.GetSearchName() != null)
            {
                var name = md.GetSearchName();
                // Short search names are padded to six characters, so Ero becomes Ero◦◦◦.
                if (name.Length < 6)
                {
                    name = name.PadRight(6, '◦');
                }

                TextBlock searchName = new()
                {
                    FontSize = 13,
                    Text = name,
                    Foreground = AppTheme.Utility.GetFormatter(),
                    FontStyle = FontStyles.Italic,
                    FontFamily = monoFamily,
                    TextAlignment = TextAlignment.Right,
                    Margin = new Thickness(42, 10, 80, 3)
                };
                // Added first and docked right, it takes the far right edge, and the family block
                // docks just left of it.
                panel.Children.Add(searchName);
                DockPanel.SetDock(searchName, Dock.Right);
            }

            // With family names hidden, the family block's top padding is dropped to a uniform 3.
            if (!User.Options.ShowFamilyName)
            {
                family.Margin = new Thickness(3);
            }

            panel.Children.Add(family);
            panel.Children.Add(textBlock);
            DockPanel.SetDock(family, Dock.Right);

            return new MenuItem
            {
                DataContext = panel,
                Icon = User.Options.ShowIconsInSearchResults ? md.GetSVGPath() : null,
                Background = User.Options.ShowIconsInSearchResults ? Base.GetNodeBrush(md.NodeType) : null,
                Tag = item,
                FontWeight = FontWeights.Bold,
                Style = (Style)Application.Current.FindResource("GSearchMenuItem"),
                IsCheckable = md.IsPro()
            };
        }

        private MenuItem CreateMacroMenuItem(FoundItem item)
        {
            NodeMetadata md = item.Metadata;
            // Macro details come from the factory cache, keyed by the item's ExtraData.
            MacroMetadata macroMetadata = MacroMetadataFactory.Cache[item.ExtraData];

            var panel = new DockPanel();
            TextBlock textBlock, family;

            textBlock = new TextBlock
            {
                FontSize = 15,
                Text = macroMetadata.GetMacroName(),
                Foreground = labelEmphasis
            };

            family = new TextBlock
            {
                FontSize = 13,
                Text = macroMetadata.GetMacroType(),
                Foreground = labelFamily,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(3, 9, 3, 3),
            };

            // Here the margin shrinks when family names are shown.
            if (User.Options.ShowFamilyName) family.Margin = new Thickness(3);
            panel.Children.Add(family);
            panel.Children.Add(textBlock);
            DockPanel.SetDock(family, Dock.Right);

            return new MenuItem
            {
                DataContext = panel,
                Icon = User.Options.ShowIconsInSearchResults ? md.GetSVGPath() : null,
                Background = User.Options.ShowIconsInSearchResults ? Base.GetNodeBrush(md.NodeType) : null,
                Tag = item,
                FontWeight = FontWeights.Bold,
                Style = (Style)Application.Current.FindResource("GSearchMenuItem")
            };
        }

        public override void EscapeKeyAction()
        {
            Base.Graph.RemoveDraggedConnection();
        }

        public override void EnterKeyAction(string text, FoundItem item = null)
        {
            // At least two entries are needed because the top result is read from index 1.
            if (Base.Items.Count < 2) return;

            if (IsMultiSelect)
            {
                // If the text already ends with the delimiter, the last name is complete.
                // Otherwise the pending segment is first replaced by the chosen item's name.
                if (!text.EndsWith(CRITERIA_DELIMITER)) text = AddSelection(text, item);
                CreateMultiSelectedNodes(text);
                return;
            }

            FoundItem found = (Base.Items[1] as MenuItem)?.Tag as FoundItem;
            Base.RaiseItemSelected(new FoundItem[] { found });
        }

        private void CreateMultiSelectedNodes(string text)
        {
            // Each name is resolved as a node first, then as a preset; names matching neither are
            // dropped without a message. The preset lookup uses the trimmed entry.
            string[] nodes = text.Split(CRITERIA_DELIMITER, StringSplitOptions.RemoveEmptyEntries);
            // Names are resolved in the order they were typed, and that order is kept in the
            // raised selection.
            var items = new List<FoundItem>(nodes.Length);
            foreach (string node in nodes)
            {
                // Entries are trimmed so that spaces around delimiters do not break the metadata
                // lookup.
                string name = node.Trim();
                if (Metadata.ContainsKey(name)) items.Add(new FoundItem(Metadata[name]));
                else
                {
                    Preset preset = PresetService.GetPresetByName(name);
                    if (preset != null) items.Add(new FoundItem(preset));
                }
            }

            Base.RaiseItemSelected(items.ToArray());
        }

        private string AddSelection(string text, FoundItem data = null)
        {
            // Without an explicit item, the top result at index 1 is used.
            if (data == null) data = (Base.Items[1] as MenuItem).Tag as FoundItem;
            // The text up to the last delimiter is kept and the partial entry after it is
            // replaced. For example, Blur, the delimiter and Ter with Terrace chosen becomes Blur,
            // delimiter, Terrace, delimiter.
            if (text.Contains(CRITERIA_DELIMITER))
                text = text[..(text.LastIndexOf(CRITERIA_DELIMITER) + 1)] + data.Name + CRITERIA_DELIMITER;
            else
                text = $"{data.Name}{CRITERIA_DELIMITER}";
            Base.SearchTextBox.Text = text;
            // The caret moves to the end, so typing continues after the new delimiter.
            Base.SearchTextBox.CaretIndex = text.Length;
            return text;
        }

        public override void CommaKeyAction(string text, FoundItem item = null)
        {
            if (Base.Items.Count < 2) return;

            Debug.WriteLine("Comma Entered");
            // Multi-select is switched on, so later Enter presses or clicks create every collected
            // name instead of one.
            IsMultiSelect = true;
            AddSelection(text, item);
        }
    }
}
