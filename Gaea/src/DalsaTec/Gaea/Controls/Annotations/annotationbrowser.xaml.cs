/*
 * Shows the annotations of a bound controller in a list and keeps the list and the controller's
 * selection in step in both directions. Bind subscribes to store changes and to controller
 * selection changes. Each store change rebuilds the list, and each controller selection change
 * re-selects the matching row. A row the user picks is pushed back through Select. The refreshing
 * flag mutes that push while the code itself sets the list, so these updates don't echo back.
 */
using DalsaTec.Gaea.Engine.Fx;
using System;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DalsaTec.Gaea.Controls.Annotations
{
    public partial class AnnotationBrowser : System.Windows.Controls.UserControl, IDisposable
    {
        AnnotationController controller;
        /// <summary>
        /// True while the list is being refilled or re-selected in code, so OnListSelectionChanged
        /// ignores the selection events this raises instead of calling Select again.
        /// </summary>
        bool refreshing;

        public event Action<Guid> EditRequested;
        /// <summary>
        /// Supplies where new annotations are placed; when unset or returning nothing, Create falls
        /// back to the centre point (0.5, 0.5).
        /// </summary>
        public Func<Vector2> PlacementUV { get; set; }

        public AnnotationBrowser()
        {
            this.InitializeComponent();
        }

        public void Bind(AnnotationController value)
        {
            // Unbinding first removes the handlers from any earlier controller, so binding again
            // does not leave duplicate subscriptions.
            Unbind();
            controller = value;
            value.Store.Changed += Changed;
            value.SelectionChanged += SelectionChanged;
            RefreshList();
        }

        public void Unbind()
        {
            if (controller != null)
            {
                controller.Store.Changed -= Changed;
                controller.SelectionChanged -= SelectionChanged;
            }
            controller = null;
            ItemsList.ItemsSource = null;
        }

        public void Dispose()
        {
            Unbind();
        }

        void Changed(AnnotationChange _)
        {
            RefreshList();
        }

        void SelectionChanged(Guid? id)
        {
            SyncSelected(id);
        }

        void RefreshList()
        {
            refreshing = true;
            ItemsList.ItemsSource = null;
            // A snapshot array is bound, so the list reflects store edits only after the next
            // Changed event triggers another refresh.
            ItemsList.ItemsSource = controller?.Store.Items.ToArray();
            // Replacing ItemsSource drops the current row, so the controller's selection is
            // applied again here.
            SyncSelected(controller?.SelectedId);
            refreshing = false;
        }

        void SyncSelected(Guid? id)
        {
            refreshing = true;
            ItemsList.SelectedItem = controller?.Store.Find(id ?? Guid.Empty);
            refreshing = false;
        }

        void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (refreshing)
            {
                return;
            }
            // Clearing the list selection passes null, which clears the controller's selection
            // too.
            controller?.Select((ItemsList.SelectedItem as Annotation)?.Id);
        }

        void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click acts on the currently selected row, not on the element under the
            // mouse.
            if (ItemsList.SelectedItem is Annotation annotation)
            {
                controller?.Activate(annotation.Id);
            }
        }

        void AddMarkerClick(object sender, RoutedEventArgs e)
        {
            Create(AnnotationKind.Pin);
        }

        void AddNoteClick(object sender, RoutedEventArgs e)
        {
            Create(AnnotationKind.Note);
        }

        void AddCameraClick(object sender, RoutedEventArgs e)
        {
            Create(AnnotationKind.CameraShot);
        }

        void Create(AnnotationKind kind)
        {
            controller?.Create(kind, PlacementUV?.Invoke() ?? new Vector2(0.5f, 0.5f));
        }

        void EditClick(object sender, RoutedEventArgs e)
        {
            // Edit and Delete act only when the controller has a selection; with none, the click
            // does nothing.
            if (controller?.SelectedId is Guid id)
            {
                EditRequested?.Invoke(id);
            }
        }

        void DeleteClick(object sender, RoutedEventArgs e)
        {
            if (controller?.SelectedId is Guid id)
            {
                controller.Delete(id);
            }
        }
    }
}
