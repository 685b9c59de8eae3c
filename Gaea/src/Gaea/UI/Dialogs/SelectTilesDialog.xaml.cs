/*
 * Lets the user pick tiles of a square grid, named X<column>Y<row>, for the tile manager's current
 * tile, and stores the picks when OK is clicked. The working selection lives in _tileNames. Loaded
 * copies it from App.TileManager, the list-item and toggle-button handlers, Clear All and Paste
 * change it, and BtnOk_Click writes it back, so nothing reaches the manager before OK. BuildTiles
 * recreates either a ListBox or a UniformGrid of toggle buttons from _tileNames, depending on
 * _toggleView, and must run again whenever the selection is replaced or the view changes.
 * UpdateButtons keeps the space-separated text in step, and that text is what Copy and Paste
 * exchange through the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text.RegularExpressions;
using Gaea.UI.Controls.ImageEditor;
using ImageMagick;
using ImageMagick.Formats;

namespace Gaea.UI.Dialogs
{
    public partial class SelectTilesDialog
    {
        /// <summary>
        /// Working selection, kept in the order the names were picked. It is created in Loaded, so
        /// it is null before then, and Clear All and Paste replace it with a new list.
        /// </summary>
        private List<string> _tileNames;
        /// <summary>
        /// When true, the faint reference image is drawn behind the tiles. Loaded applies it, and
        /// OK saves it to the owner's settings as SelectTilesDialogSoundAgreement.
        /// </summary>
        internal bool _addReferenceImage;
        /// <summary>
        /// True shows the ListBox view and false shows the grid of toggle buttons. The dialog
        /// starts in the list view.
        /// </summary>
        internal bool _toggleView = true;
        /// <summary>
        /// Set only while BuildTiles clears the old controls. Lbi_Unselected returns early while it
        /// is true, so Unselected events raised by removing items cannot strip names from
        /// _tileNames.
        /// </summary>
        internal bool _soundAgreement;

        public SelectTilesDialog()
        {
            InitializeComponent();

            // Setup waits for Loaded, where WorldBorder has been laid out and the ActualWidth and
            // ActualHeight that AddReferenceImage uses are known.
            Loaded += SelectTilesDialog_Loaded;
            BtnOk.Click += BtnOk_Click;
            BtnClearAll.Click += BtnClearAll_Click;
            TglReferenceImage.Checked += TglReferenceImage_Checked;
            TglReferenceImage.Unchecked += TglReferenceImage_Unchecked;
            TglView.Checked += TglView_Checked;
            TglView.Unchecked += TglView_Unchecked;
            BtnCopy.Click += BtnCopy_Click;
            BtnPaste.Click += BtnPaste_Click;
        }

        private void SelectTilesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _tileNames = new List<string>();

                // GetSelectedTileNames is called up to three times here. A null or empty result
                // leaves the list empty. The names go into a new list, so later edits do not
                // change the manager's array.
                if (App.TileManager.GetSelectedTileNames(App.TileManager.CurrentTile) != null && App.TileManager.GetSelectedTileNames(App.TileManager.CurrentTile).Length != 0)
                {
                    _tileNames.AddRange(App.TileManager.GetSelectedTileNames(App.TileManager.CurrentTile));
                }

                // If this changes the toggle, its Checked or Unchecked handler runs and rebuilds
                // at once. The calls below then rebuild again with the same _toggleView.
                TglView.IsChecked = _toggleView;

                ToggleViewVisibility();
                BuildTiles();
                if (_addReferenceImage)
                {
                    // When the toggle was off, this raises Checked, and that handler also calls
                    // AddReferenceImage.
                    TglReferenceImage.IsChecked = true;
                    AddReferenceImage();
                }

                UpdateButtons();
            }
            catch (Exception ex)
            {
                // Each handler reports the exception through HandleException and then rethrows it
                // with its stack trace intact, so no error stops here.
                ex.HandleException();
                throw;
            }
        }

        private void BuildTiles()
        {
            // DisableProcessing holds off dispatcher work such as layout and rendering until the
            // using block ends, so the whole rebuild appears as one change.
            using (Dispatcher.DisableProcessing())
            {
                try
                {
                    // Removing items from the list can unselect them. This flag makes those
                    // unselections leave _tileNames alone.
                    _soundAgreement = true;

                    UgTiles.Children.Clear();
                    TileList.Items.Clear();
                    _soundAgreement = false;

                    // The grid is square, so with 3 tiles per side it holds 9 tiles.
                    var tilesPerSide = App.CurrentSession.Resolution.TilesPerSide;
                    UgTiles.Columns = tilesPerSide;
                    UgTiles.Rows = tilesPerSide;

                    var style = (Style)FindResource("BasicToggleButton");

                    for (var r = 0; r < tilesPerSide; r++)
                    {
                        for (var c = 0; c < tilesPerSide; c++)
                        {
                            // The column comes first in the name. The loops go row by row, which
                            // is how UniformGrid fills its cells, so with 3 per side the order is
                            // X0Y0, X1Y0, X2Y0, X0Y1 and so on.
                            var tileName = string.Format("X{0}Y{1}", c, r);

                            if (_toggleView)
                            {
                                var listBoxItem = new ListBoxItem
                                {
                                    Tag = tileName,
                                };

                                // The selection is restored before Selected is subscribed, so
                                // building the list does not run ProcessItem.
                                if (_tileNames.Contains(listBoxItem.Tag))
                                {
                                    listBoxItem.IsSelected = true;
                                }

                                listBoxItem.Content = tileName;
                                listBoxItem.Selected += Lbi_Selected;
                                listBoxItem.Unselected += Lbi_Unselected;
                                TileList.Items.Add(listBoxItem);
                            }
                            else
                            {
                                var tile = new ToggleButton
                                {
                                    Tag = tileName,
                                    Style = style
                                };

                                // As in the list view, the checked state is set before Click is
                                // hooked up. Setting IsChecked in code does not raise Click.
                                if (_tileNames.Contains(tile.Tag))
                                {
                                    tile.IsChecked = true;
                                }

                                // Above 5 per side, for example 6 by 6, a button carries its name
                                // only as a tooltip. Smaller grids show the name as the button
                                // text.
                                if (tilesPerSide > 5)
                                {
                                    tile.ToolTip = tileName;
                                }
                                else
                                {
                                    tile.Content = tileName;
                                }

                                tile.Click += TileButton_Click;
                                UgTiles.Children.Add(tile);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    ex.HandleException();
                    throw;
                }
            }

        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            MainWindow window = null;
            try
            {
                // The selection is saved as an array in picking order, not grid order.
                App.TileManager.SetSelectedTileNames(App.TileManager.CurrentTile, _tileNames.ToArray());

                // Dialog size and toggle states are saved only when the owner is a MainWindow. The
                // selection is stored and the dialog closes either way.
                window = Owner as MainWindow;
                if (window != null)
                {
                    window.AppSettings.SelectTilesDialogWidth = ActualWidth;
                    window.AppSettings.SelectTilesDialogHeight = ActualHeight;
                    window.AppSettings.SelectTilesDialogSoundAgreement = _addReferenceImage;
                    window.AppSettings.SelectTilesDialogTglView = _toggleView;
                }

                Close();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void Lbi_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                ProcessItem(sender);
                UpdateButtons();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void Lbi_Unselected(object sender, RoutedEventArgs e)
        {
            try
            {
                // This skips the removals caused by BuildTiles clearing the list, so a rebuild
                // cannot empty the selection.
                if (_soundAgreement)
                {
                    return;
                }

                // ProcessItem reads IsSelected, which is now false, and removes the name.
                ProcessItem(sender);
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void ProcessItem(object obj)
        {
            ListBoxItem lbi = null;
            string tileName = null;
            try
            {
                // A sender that is not a ListBoxItem changes no names, but the text is still
                // refreshed.
                lbi = obj as ListBoxItem;
                if (lbi != null)
                {
                    tileName = lbi.Tag.ToString();

                    // The Contains checks keep each name in the list at most once.
                    if (lbi.IsSelected)
                    {
                        if (!_tileNames.Contains(tileName))
                        {
                            _tileNames.Add(tileName);
                        }
                    }
                    else
                    {
                        if (_tileNames.Contains(tileName))
                        {
                            _tileNames.Remove(tileName);
                        }
                    }
                }
                UpdateButtons();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void TileButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton tile = null;
            string tileName = null;
            bool? isSelected = null;
            bool condition = true;
            try
            {
                tile = sender as ToggleButton;
                if (tile != null)
                {
                    tileName = tile.Tag.ToString();
                    // IsChecked is nullable. True adds the name, false removes it, and null, which
                    // a three-state button can produce, leaves the list as it is.
                    isSelected = tile.IsChecked;

                    condition = true;
                    if (isSelected == condition)
                    {
                        if (!_tileNames.Contains(tileName))
                        {
                            _tileNames.Add(tileName);
                        }
                    }
                    else
                    if (isSelected == false)
                    {
                        if (_tileNames.Contains(tileName))
                        {
                            _tileNames.Remove(tileName);
                        }
                    }
                }
                UpdateButtons();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void TglReferenceImage_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                _addReferenceImage = false;
                // Clearing the background removes the image. It is loaded again from the session
                // each time the toggle is checked.
                WorldBorder.Background = null;
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void TglReferenceImage_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                _addReferenceImage = true;
                AddReferenceImage();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }

        }

        private void BtnClearAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the working list is emptied, and the manager keeps its names until OK. The
                // rebuild is needed because the existing controls still show the old checks.
                _tileNames = new List<string>();
                BuildTiles();
                UpdateButtons();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void AddReferenceImage()
        {
            MagickImage referenceImage = null;
            ImageBrush brush = null;
            try
            {
                // The session's reference image is read with PNG read defines. Resize then gets
                // the border's ActualWidth and ActualHeight truncated to int, so a 400.6 by 300.2
                // border gives 400 by 300. The brush is built before the using block disposes the
                // MagickImage.
                using (referenceImage = new MagickImage(App.CurrentSession.ReferenceImage, new MagickReadSettings(new PngReadDefines())))
                {
                    referenceImage.Resize((int)WorldBorder.ActualWidth, (int)WorldBorder.ActualHeight);

                    // An opacity of 0.25 keeps the image faint behind the tile controls.
                    brush = new ImageBrush(referenceImage.GetImageSource())
                    {
                        Opacity = 0.25
                    };

                    WorldBorder.Background = brush;
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        internal void ToggleViewVisibility()
        {
            try
            {
                // Only one of the two views is visible at a time, and BuildTiles fills only the
                // view chosen by _toggleView.
                if (_toggleView)
                {
                    TileList.Visibility = Visibility.Visible;
                    UgTiles.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TileList.Visibility = Visibility.Collapsed;
                    UgTiles.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void UpdateButtons()
        {
            try
            {
                // Names are joined by single spaces, the format that Paste splits on, so X0Y0 and
                // X2Y1 give "X0Y0 X2Y1". With no names the placeholder is shown and Copy is
                // disabled.
                TbxSelectedTiles.Text = _tileNames.Count > 0 ? string.Join(" ", _tileNames.ToArray()) : "No tiles selected.";
                BtnCopy.IsEnabled = _tileNames.Count > 0;
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The count check keeps the placeholder text from being copied.
                if (_tileNames.Count > 0)
                {
                    Clipboard.SetText(TbxSelectedTiles.Text);
                }
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void BtnPaste_Click(object sender, RoutedEventArgs e)
        {
            string text = null;
            string[] tileNames = null;
            List<string> tempTileNames = null;
            string[] tileNamesArray = null;
            int index = 0;
            string tileNameInArray = null;
            string[] splitTileName = null;
            try
            {
                // Clipboard content that is not text is rejected with the same message as a list
                // with no valid names.
                if (!Clipboard.ContainsText(TextDataFormat.Text))
                {
                    MessageBox.Show("Please copy a list of valid tile names first.", "Invalid Input");
                    return;
                }

                text = Clipboard.GetText();
                // Empty clipboard text ends the handler without a message and leaves the selection
                // unchanged.
                if (!string.IsNullOrEmpty(text))
                {
                    // This check needs at least one "X<n>Y<n>". A single tile name with no
                    // trailing space, such as "X1Y2", is accepted.
                    if (Regex.IsMatch(text, "(X[0-9]+Y[0-9]+)"))
                    {
                        // Spaces become underscores so that Trim and Split can work on one
                        // separator. Runs of spaces produce empty entries, and those fail the
                        // X..Y.. test below.
                        text = text.Replace(" ", "_");
                        tileNames = text.Trim('_').Split('_');

                        tempTileNames = new List<string>();

                        if (tileNames.Length > 0)
                        {
                            tileNamesArray = tileNames;
                            for (index = 0; index < tileNamesArray.Length; index++)
                            {
                                tileNameInArray = tileNamesArray[index];
                                // An entry must match the full X..Y.. pattern to count as a tile
                                // name, and anything else is skipped.
                                if (Regex.IsMatch(tileNameInArray, "^X[0-9]+Y[0-9]+$"))
                                {
                                    // For "X12Y3", TrimStart gives "12Y3" and Split gives ["12",
                                    // "3"]. Digits too large for Int32 make Convert.ToInt32 throw,
                                    // and that exception reaches the catch below.
                                    splitTileName = tileNameInArray.TrimStart('X').Split('Y');
                                    // Only upper bounds are checked. For example, with 4 tiles per
                                    // side, "X3Y0" is kept and "X4Y0" is dropped. A name is added
                                    // only once.
                                    if (Convert.ToInt32(splitTileName[0]) < App.CurrentSession.Resolution.TilesPerSide && Convert.ToInt32(splitTileName[1]) < App.CurrentSession.Resolution.TilesPerSide)
                                    {
                                        if (!tempTileNames.Contains(tileNameInArray))
                                        {
                                            tempTileNames.Add(tileNameInArray ?? "");
                                        }
                                    }
                                }
                            }
                        }

                        // A paste with at least one valid name replaces the whole selection rather
                        // than merging with it. For example, "X1Y0 X9Y9 foo" with 4 tiles per side
                        // leaves only X1Y0 selected. With no valid names, the old selection stays
                        // and a message is shown.
                        if (tempTileNames.Count > 0)
                        {
                            _tileNames = tempTileNames;
                            BuildTiles();
                            UpdateButtons();
                        }
                        else
                        {
                            MessageBox.Show("Please copy a list of valid tile names first.", "Invalid Input");
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please copy a list of valid tile names first.", "Invalid Input");
                    }
                }
            }
            catch (Exception ex)
            {
                // This overload also receives the dialog, the event arguments and every parsing
                // local, so the report shows how far parsing got when it failed.
                ex.HandleException(this, sender, e, text, tileNames, tempTileNames, tileNamesArray, index, tileNameInArray, splitTileName);
                throw;
            }
        }

        private void TglView_Checked(object sender, RoutedEventArgs __)
        {
            try
            {
                // BuildTiles creates controls only for the active view, so switching views
                // rebuilds from _tileNames and carries the selection across.
                _toggleView = true;
                ToggleViewVisibility();
                BuildTiles();

            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }

        private void TglView_Unchecked(object sender, RoutedEventArgs __)
        {
            try
            {
                // Same steps as checking, but for the toggle-button grid.
                _toggleView = false;
                ToggleViewVisibility();
                BuildTiles();
            }
            catch (Exception ex)
            {
                ex.HandleException();
                throw;
            }
        }
    }
}
