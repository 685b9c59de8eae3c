/*
 * Lists every graph node that has a save definition, grouped by graph tab, and offers a menu that
 * sets one export file format on all of those nodes at once. RecreateExportView throws away and
 * rebuilds the whole list. It runs when the control loads, when the session raises
 * ExportableAssetChanged, after a confirmed bulk format change, and after the duplicate-filename
 * button is clicked. Each rebuild also collects the nodes' filenames and puts a warning button at
 * the top if any filename repeats.
 */
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalsaTec.Gaea.Areas
{
    /// <summary>
    /// Interaction logic for AssetArea.xaml
    /// </summary>
    public partial class AssetArea : Area
    {
        public AssetArea()
        {
            InitializeComponent();

            Loaded += AssetArea_Loaded;
            ProjectSession.ExportableAssetChanged += Session_ExportableAssetChanged;
        }

        private void AssetArea_Loaded(object sender, RoutedEventArgs e)
        {
            RecreateExportView();
        }

        private void Session_ExportableAssetChanged()
        {
            RecreateExportView();
        }

        private void Execute(object sender, RoutedEventArgs e)
        {
            O.Shell.ExecuteActionFromElement(sender);
        }

        public void RecreateExportView()
        {
            // Dispatcher processing is suspended while the children are cleared and re-added, so
            // layout and rendering do not run against a half-built list.
            using (Dispatcher.DisableProcessing())
            {
                // Despite its name, this list gathers each listed node's filename, for the
                // duplicate check further down.
                var formats = new List<string>();

                // The stack is emptied first, so repeated rebuilds never leave stale or doubled
                // entries.
                stack.Children.Clear();
                var menu = new Menu() { HorizontalAlignment = HorizontalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, ToolTip = "Change formats for all nodes." };

                var miFormat = new MenuItem
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Tag = "Icon",
                    Header = new QIcon() { Icon = "menu-deep" }
                };
                menu.Items.Add(miFormat);
                stack.Children.Add(menu);

                // This disabled first item only serves as a caption above the format choices.
                miFormat.Items.Add(new MenuItem
                {
                    Header = "Change formats for all nodes",
                    IsEnabled = false
                });

                // One item is added per FileFormats value, and its Tag holds the enum value that
                // MiFormat_Click casts back.
                foreach (var item in Enum.GetValues(typeof(Engine.Services.Export.FileFormats)))
                {
                    var mi = new MenuItem()
                    {
                        Header = item,
                        Tag = item
                    };
                    miFormat.Items.Add(mi);

                    mi.Click += MiFormat_Click;
                }

                foreach (var tab in Project.Terrain.GraphTabs)
                {
                    var exp = new Expander() { Header = tab.Name, IsExpanded = true, Padding = new Thickness(1) };
                    var panel = new StackPanel() { Margin = new Thickness(0, 0, 0, 8) };

                    // Only nodes whose GraphIndex matches this tab's Index are listed here, and
                    // only if they have a SaveDefinition.
                    foreach (var node in GraphNodes.Nodes.Where(x => x.Value.GraphIndex == tab.Index))
                    {
                        if (node.Value.SaveDefinition != null)
                        {
                            formats.Add(node.Value.SaveDefinition.Filename);

                            panel.Children.Add(new Savable(node.Value));
                        }
                    }
                    // With several tabs, each tab gets an expander titled with its name, and tabs
                    // without exportable nodes are left out. With a single tab, its panel is added
                    // directly, even when the panel is empty.
                    if (Project.Terrain.GraphTabs.Count > 1)
                    {
                        if (panel.Children.Count > 0)
                        {
                            exp.Content = panel;
                            stack.Children.Add(exp);
                        }
                    }
                    else
                    {
                        stack.Children.Add(panel);
                    }
                }

                // All returns true for an empty node collection too, so a graph with no nodes also
                // shows the hint and hides the format menu.
                if (GraphNodes.Nodes.All(x => x.Value.SaveDefinition == null))
                {
                    stack.Children.Add(new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(8),
                        Text = "Mark nodes as Exportable (F3) to see them here."
                    });

                    menu.Visibility = Visibility.Collapsed;
                }
                else
                {
                    menu.Visibility = Visibility.Visible;
                }

                // Distinct ignores letter case, so filenames that differ only by letter
                // case are counted as duplicates.
                if (formats.Count != formats.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                {
                    // For example, the filenames "Height", "height" and "Mask" give a count of 3
                    // against 2 distinct values, so this button is shown.
                    var btn = new Button()
                    {
                        Style = FindResource("Button-Link") as Style,
                        Content = "There are duplicate filenames! Click to fix them!",
                        Padding = new Thickness(8, 0, 8, 0),
                        Foreground = WPF.GetBrush(BrushName.Red, BrushSet.Standard)
                    };

                    // The click only raises the session notification and then rebuilds, so the
                    // warning disappears once the filenames are unique.
                    btn.Click += (s, e) =>
                    {
                        ProjectSession.InvokeExportAssetChanged();
                        RecreateExportView();
                    };

                    // The button is inserted at index 0 so it sits above the format menu.
                    stack.Children.Insert(0, btn);
                }
            }
        }

        private void MiFormat_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer continues. Any other answer changes nothing and skips the rebuild.
            if (MboxService.MBox(this, "Do you want change file format for all nodes", "Update file format", MessageBoxButton.YesNo, QTaskDialogIcon.Question).Result == QTaskDialogButtonResult.Yes)
            {
                // The format is null when the sender is not a MenuItem. In that case no node is
                // changed, but the view is still rebuilt.
                var format = (sender as MenuItem)?.Tag;

                if (format != null)
                {
                    // The change applies to nodes on every tab, not just a visible one.
                    foreach (var node in GraphNodes.Nodes)
                    {
                        if (node.Value.SaveDefinition != null)
                        {
                            node.Value.SaveDefinition.Format = (Engine.Services.Export.FileFormats)format;
                        }
                    }
                }

                RecreateExportView();
            }
        }
    }
}
