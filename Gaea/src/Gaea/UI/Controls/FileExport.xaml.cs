/*
 * Provides a user control for choosing an export file format from a combo box. Setting IsMesh
 * chooses the format list: mesh formats or image and heightfield formats. Either list starts with
 * an Off entry. The list is rebuilt on construction and on every IsMesh assignment. GetFormat
 * reads the chosen entry's tag, which is "off" or a dotted file extension. Unchecking IsChecked
 * sends the choice back to Off. The other dependency properties carry display state with the
 * defaults registered here.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Gaea;
using Gaea.UI;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for FileExport.xaml
    /// </summary>
    public partial class FileExport : UserControl
    {
        public FileExport()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because comboPresets is only created there; before
            // that the list cannot be filled.
            PresetLoad();
        }

        /// <summary>
        /// The defaults are index 0, the text "!Specify!", unchecked and settings hidden.
        /// </summary>
        public static readonly DependencyProperty SelectionIndexProperty =
            DependencyProperty.Register("SelectionIndex", typeof(int), typeof(FileExport), new PropertyMetadata(0));
        public static readonly DependencyProperty DisplayStringProperty =
           DependencyProperty.Register("DisplayString", typeof(string), typeof(FileExport), new PropertyMetadata("!Specify!"));
        public static readonly DependencyProperty IsCheckedProperty =
          DependencyProperty.Register("IsChecked", typeof(bool), typeof(FileExport), new PropertyMetadata(false));
        public static readonly DependencyProperty ShowSettingsProperty =
          DependencyProperty.Register("ShowSettings", typeof(bool), typeof(FileExport), new PropertyMetadata(false));

        [Category("DalsaTec")]
        public bool ShowSettings
        {
            get { return (bool)GetValue(ShowSettingsProperty); }
            set { SetValue(ShowSettingsProperty, value); }
        }
        /// <summary>
        /// A plain field, not a dependency property, so it has no registered default or metadata.
        /// Its setter drives the list rebuild directly.
        /// </summary>
        private bool isMesh = false;
        [Category("DalsaTec")]
        public bool IsMesh
        {
            get { return isMesh; }
            // Rebuilds the list on every set, even when the value has not changed. Any earlier
            // choice is replaced by Off.
            set { isMesh = value; PresetLoad(); }
        }

        [Category("DalsaTec")]
        public int SelectionIndex
        {
            get { return (int)GetValue(SelectionIndexProperty); }
            set { SetValue(SelectionIndexProperty, value); }
        }

        [Category("DalsaTec")]
        public string DisplayString
        {
            get { return (string)GetValue(DisplayStringProperty); }
            set { SetValue(DisplayStringProperty, value); }
        }

        [Category("DalsaTec")]
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            // Index 0 is the Off entry in both lists, so unchecking always turns export off.
            set { SetValue(IsCheckedProperty, value); if (!value) comboPresets.SelectedIndex = 0; }
        }

        private void PresetLoad()
        {
            // Clearing removes the current selection, so the check at the end finds index -1 and
            // selects the first entry.
            comboPresets.Items.Clear();
            if (isMesh)
            {
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Off", Tag = "off" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Wavefront OBJ (.obj)", Tag = ".obj" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "FBX 2015 (.fbx)", Tag = ".fbx" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Collada (.dae)", Tag = ".dae" });

            }
            else
            {
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Off", Tag = "off" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "OpenEXR (.exr)", Tag = ".exr" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "PNG (.png)", Tag = ".png" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "TIFF (.tif)", Tag = ".tif" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Photoshop PSD (.psd)", Tag = ".psd" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "RAW (.r16)", Tag = ".r16" });
                comboPresets.Items.Add(new ComboBoxItem() { Content = "Radiance HDR (.hdr)", Tag = ".hdr" });
            }

            // Both lists put Off first, so a fresh or rebuilt list starts with export switched
            // off.
            if (comboPresets.SelectedIndex == -1) comboPresets.SelectedIndex = 0;
        }

        public string GetFormat()
        {
            // Returns the tag, not the shown text. For example, choosing "PNG (.png)" gives
            // ".png", and choosing Off gives "off".
            return (comboPresets.SelectedItem as ComboBoxItem).Tag.ToString();
        }
    }
}
