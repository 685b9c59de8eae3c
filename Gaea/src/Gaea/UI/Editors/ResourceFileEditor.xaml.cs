/*
 * Lists the tag-type resources in a combo box and writes the chosen resource's Guid into the
 * layer's Resource parameter. Whenever the selection changes, it tells the layer its input changed
 * and invalidates it.
 */
using Gaea.Core;
using Gaea.Core.Resources;
using Gaea.Engine.Core.Layer;
using Gaea.Engine.Core.Parameters;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gaea.UI.Editors
{
    /// <summary>
    /// Interaction logic for ResourceEditor.xaml
    /// </summary>
    public partial class ResourceEditor : UserControl, IGeneratorParamEditor, IDisposable
    {
        public ResourceEditor()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }

        public LayerBase Layer { get; set; }
        public ParamList Parameters { get; set; }
        public string UndoReason { get; set; }

        public void Generate()
        {
            Guid value = ((PResource)Parameters.GetParameter("Resource")).Value;
            // The handler is detached while the list is rebuilt, so clearing the items and
            // pre-selecting the current resource do not write back to the parameter or invalidate
            // the layer.
            cboGuid.SelectionChanged -= CboGuid_SelectionChanged;
            cboGuid.Items.Clear();
            foreach (IResource resitem in MainWindow.GetMain().resProvider.Resources.Where(r => r.ResourceType == ResourceType.Tag))
            {
                // The Name is shown when it has text, otherwise the Guid. Tag holds the Guid as
                // text for the selection handler to parse.
                cboGuid.Items.Add(new ComboBoxItem
                {
                    Content = (!string.IsNullOrEmpty(resitem.Name ) ? resitem.Name : resitem.ResourceId.ToString()),
                    Tag = resitem.ResourceId.ToString(),
                    IsSelected = (resitem.ResourceId == value)
                });
            }
            cboGuid.SelectionChanged += CboGuid_SelectionChanged;
        }

        private void CboGuid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Parses the Guid back from the selected item's Tag string, which Generate filled from
            // the resource's ID.
            Guid guid = Guid.Parse((cboGuid.SelectedItem as ComboBoxItem).Tag.ToString());
            ((PResource)Parameters.GetParameter("Resource")).Value = guid;
            LayerBase node = Layer;
            // The layer is told its input changed before it is invalidated, and force is false.
            node.OnGraphContextChange(Gaea.Core.GraphContextChangeType.Input);
            node.InvalidateThis(force: false);
        }

        public void Closing()
        {
            
        }

        public event EditorUpdated Update;
    }
}
