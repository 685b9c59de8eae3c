/*
 * A dialog that edits one annotation, found by its ID in an AnnotationStore. The constructor
 * copies the annotation's fields into the form. SaveClick checks the height and colour text before
 * writing all fields back in a single store.Update call and closing with a true DialogResult. Bad
 * input shows a message and leaves the dialog open with the store unchanged.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls.Annotations
{
    public partial class AnnotationEditor : Window
    {
        readonly AnnotationStore store;
        readonly Guid id;

        public AnnotationEditor(AnnotationStore store, Guid id)
        {
            this.InitializeComponent();
            this.store = store;
            this.id = id;

            // An unknown ID fails here, before any field is filled.
            Annotation annotation = store.Find(id) ?? throw new ArgumentException("Unknown annotation ID.", nameof(id));
            NameBox.Text = annotation.Name;
            DescriptionBox.Text = annotation.Description;
            IconBox.Text = annotation.Icon;
            ColorBox.Text = annotation.Color;
            // The invariant culture matches the parse in SaveClick, so a value such as 2.5
            // round-trips as "2.5" whatever the user's locale.
            HeightBox.Text = annotation.HeightOffsetMeters.ToString(CultureInfo.InvariantCulture);
            VisibleBox.IsChecked = annotation.Visible;
        }

        void SaveClick(object sender, RoutedEventArgs e)
        {
            // The check rejects text that doesn't parse, and also NaN and infinities that do
            // parse.
            if (!float.TryParse(HeightBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out float height) || !float.IsFinite(height))
            {
                MboxService.MBox(this, "Invalid height offset. Use meters with '.' as the decimal separator.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
                return;
            }

            try
            {
                // The colour text is parsed only as a test: a throw leads to the colour message,
                // and the trimmed text, not the parsed value, is what gets stored.
                _ = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorBox.Text);
            }
            catch
            {
                MboxService.MBox(this, "Invalid color. Use #AARRGGBB.", "Gaea", MessageBoxButton.OK, QTaskDialogIcon.Information, "", QTaskDialogIcon.Information);
                return;
            }

            store.Update(id, annotation =>
            {
                // A blank or whitespace-only name falls back to the kind's name, so an unnamed
                // note is saved as "Note".
                annotation.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? annotation.Kind.ToString() : NameBox.Text.Trim();
                annotation.Description = DescriptionBox.Text;
                annotation.Icon = IconBox.Text.Trim();
                annotation.Color = ColorBox.Text.Trim();
                annotation.HeightOffsetMeters = height;
                annotation.Visible = VisibleBox.IsChecked.GetValueOrDefault();
            });
            DialogResult = true;
        }
    }
}
