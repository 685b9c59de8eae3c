/*
 * Edits a string path property of an IPropable with a file picker, writing each new selection back
 * and raising Changed. The constructor loads the current path before attaching the change handler,
 * then builds the picker's filter from the engine's extension tables. Import nodes whose Type is
 * not the default see only map formats; every other target sees maps, meshes and point clouds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using DalsaTec.Gaea;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Nodes;

namespace DalsaTec.Gaea.Controls
{
    public class FileBrowser : QFileBrowser, IEditorControl
    {
        /// <summary>Every file extension the engine reads or writes: maps, meshes and point clouds.</summary>
        private static IEnumerable<string> AllExtensions => FileUtils.FileExtensionsByFormat.Values
            .Concat(FileUtils.MesherExtensionsByFormat.Values).Concat(FileUtils.PointCloudExtensionsByFormat.Values).Where(x => x.StartsWith('.'));


        public FileBrowser(IPropable node, PropertyInfo property)
        {
            this.Target = node;
            this.Property = property;

            RefreshFromTarget();

            SelectedItem = Property.GetValue(Target) as string;
            ValueChanged += FileBrowser_ValueChanged;

            AllowDrop = true;

            string[] filterExtensions;
            IEnumerable<string> extensions = node is Import import
                ? import.Type != default(ImportMode)
                    ? FileUtils.FileExtensionsByFormat.Values
                    : AllExtensions
                : AllExtensions;

            // Normalizes entries so "*.tif " and "tif" both become ".tif"; blank entries are
            // dropped, and entries differing only in case keep just one.
            filterExtensions = extensions
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => "." + x.Trim().TrimStart('*', '.'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // With no extensions left, the filter falls back to a single all-files entry.
            if (filterExtensions.Length == 0)
            {
                Filter = "All Files (*.*)|*.*";
                return;
            }

            // The filter is description|pattern pairs; for .png and .tif it reads "Supported
            // Files|*.png;*.tif|PNG Files (*.png)|*.png|TIF Files (*.tif)|*.tif|All Files
            // (*.*)|*.*".
            var allSupportedPattern = string.Join(";", filterExtensions.Select(x => "*" + x));
            var perExtensionFilters = string.Join("|", filterExtensions.Select(x => $"{x.TrimStart('.').ToUpperInvariant()} Files (*{x})|*{x}"));

            Filter =
                $"Supported Files|{allSupportedPattern}|{perExtensionFilters}|All Files (*.*)|*.*";
        }


        private void FileBrowser_ValueChanged()
        {
            // Stores the picked path on the target before notifying, so handlers of Changed read
            // the new value.
            Property.SetValue(Target, SelectedItem);
            RaiseChanged();
        }

        public EditorBase Editor { get; set; }
        public IPropable Target { get; set; }
        public PropertyInfo Property { get; set; }

        public void SetDefault()
        {
        }

        public void RefreshFromTarget()
        {
            SelectedItem = (string)Property.GetValue(Target);
        }

        public event IEditorControl.ChangedHandler Changed;
        public void RaiseChanged()
        {
            Changed?.Invoke(this);
        }
    }
}
