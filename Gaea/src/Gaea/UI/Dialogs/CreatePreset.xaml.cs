/*
 * Shows a dialog that names and saves a preset supplied by the caller. The window can be dragged
 * with the left mouse button. Once loaded, it wires its buttons and name box and focuses the name
 * field. Saving copies the name and description onto the preset, writes it to a path derived from
 * the name, stores that path in presetFile and sets DialogResult true before closing. An empty
 * name instead shows a warning, which the next edit to the name clears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gaea.Utils;
using Gaea.Services.Preset;
using static A;
namespace Gaea.UI.Dialogs
{
    public partial class CreatePreset : Window
    {
        /// <summary>
        /// Stays empty until Save is clicked with a non-empty name. It is assigned before the write
        /// runs, so it holds the path even if writing then fails.
        /// </summary>
        public string presetFile;
        private Preset _preset;

        public CreatePreset(Preset InPreset)
        {
            presetFile = string.Empty;
            InitializeComponent();
            preset = InPreset;
            Loaded += new RoutedEventHandler(CreatePreset_Loaded);
            MouseLeftButtonDown += new MouseButtonEventHandler((object sender, MouseButtonEventArgs e) =>
            {
                // DragMove requires the left button to be down, which this event ensures.
                try { DragMove(); }
                catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
            });
        }

        #region Public Properties
        public Preset preset
        {
            get { return _preset; }
            set { _preset = value; }
        }
        #endregion

        #region methods if we need them

        private void CreatePreset_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnSavePreset.Click += new RoutedEventHandler(BtnSavePreset_Click);
                BtnCancel.Click += new RoutedEventHandler(BtnCancel_Click);
                TxbName.TextChanged += TxbName_TextChanged;
                TxbName.Focus();
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
        }

        private void TxbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TbxWarning.Text = string.Empty;
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
        }

        void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
        }

        void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only null or empty text is rejected, so a name made of spaces still reaches
                // ToPresetPath.
                if (!string.IsNullOrEmpty(TxbName.Text))
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // The inner finally restores the cursor even when the write throws. In that
                    // case Close is skipped, the dialog stays open, and the exception reaches the
                    // outer filter.
                    try
                    {
                        preset.PresetName = TxbName.Text;
                        presetFile = TxbName.Text.ToPresetPath();
                        preset.Description = TxbDescription.Text;
                        preset.Write(presetFile);
                        // Set only after Write returns, so a failed write never reports success to
                        // the caller.
                        DialogResult = true;
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                    }
                    Close();
                }
                else
                {
                    TbxWarning.Text = "Please enter a preset name.";
                }
            }
            catch (Exception exc) when (CSPROC.CXLogException(exc, this, sender, e)) { throw; }
        }

        #endregion

    }
}
