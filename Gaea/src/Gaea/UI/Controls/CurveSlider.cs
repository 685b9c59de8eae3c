/*
 * A WPF control for editing a curve made of points with X and Height values, starting from the
 * PCurve held in Param. On load it copies Param's values into the observable Points collection,
 * binds that collection to the List, and watches both the collection and each point for changes,
 * calling Refresh on every change. Button, double-click and splitter handlers edit Points, setting
 * reason first. RaiseValueChanged writes a copy of the points, sorted by X, back into Param and
 * then notifies ValueChanged subscribers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Gaea.Core.Types;
using Gaea.Engine.Core.Parameters;

namespace Gaea.UI.Controls
{
    /// <summary>
    /// Interaction logic for CurveSlider.xaml
    /// </summary>
    public partial class CurveSlider
    {
        /// <summary>
        /// Subscribers receive the control and a text describing what changed the curve.
        /// </summary>
        public delegate void OnValueChangedHandler(object sender, string reason);

        private ObservableCollection<CurvePoint> _points = new ObservableCollection<CurvePoint>();

        /// <summary>
        /// The setter swaps the collection, but Loaded binds and subscribes only to whichever
        /// collection is here when it runs.
        /// </summary>
        public ObservableCollection<CurvePoint> Points
        {
            get => _points;
            set => _points = value;
        }

        /// <summary>
        /// Actual parameter
        /// </summary>
        public PCurve Param;

        /// <summary>
        /// Holds the reason the curve changed
        /// </summary>
        public string reason;

        [NonSerialized] private OnValueChangedHandler _valueChanged;

        /// <summary>
        /// The points are read in Loaded, not here, so Param must be assigned before the control is
        /// loaded.
        /// </summary>
        public CurveSlider()
        {
            InitializeComponent();
            DataContext = this;
            SizeChanged += CurveSlider_SizeChanged;
            MouseUp += CurveSlider_MouseUp;
            List.MouseDoubleClick += List_MouseDoubleClick;
            BtnReset.Click += BtnReset_Click;
            BtnReverse.Click += BtnReverse_Click;
            BtnRandomize.Click += BtnRandomize_Click;
            BtnEven.Click += BtnEven_Click;
            Splitter.DragDelta += Splitter_DragDelta;
            Loaded += MainWindow_Loaded;
        }

        private void Splitter_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Refresh(true);
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            reason = "Curve Reset";
            Points.Clear();
            Points.Add(new CurvePoint(0f, 0f));
            Points.Add(new CurvePoint(1f, 1f));
        }

        /// <summary>
        /// Heights are read in ascending X order and written back into Y in reversed order, so X
        /// positions stay put. For example, heights 0, 0.3, 1 become Y values 1, 0.3, 0.
        /// </summary>
        private void BtnReverse_Click(object sender, RoutedEventArgs e)
        {
            reason = "Curve Reverse";
            var values = new float[Points.Count];
            var values2 = new float[Points.Count];
            var i = 0;
            foreach (var point in Points.OrderBy((a) => a.X))
            {
                values[i] = point.Height;
                values2[i] = point.X;
                i += 1;
            }

            values = values.Reverse().ToArray();
            i = 0;
            foreach (var point in Points.OrderBy((a) => a.X))
            {
                point.Y = values[i];
                i += 1;
            }

            Refresh(true);
        }

        /// <summary>
        /// With 5 points, v is 0.25 and the X values become 0, 0.25, 0.5, 0.75, 1. OrderBy sorts
        /// all points before the first one is changed, so rewriting X inside the loop does not
        /// change the order. With an empty list, the loop never runs.
        /// </summary>
        private void BtnEven_Click(object sender, RoutedEventArgs e)
        {
            reason = "Curve Spaced Evenly";
            var v = 1f / (Points.Count - 1);
            var i = 0;
            foreach (var point in Points.OrderBy((a) => a.X))
            {
                point.X = v * i;
                i++;
            }
        }

        /// <summary>
        /// The mouse position is scaled by the size of Nodes to give 0 to 1 values, and Y is
        /// flipped because screen Y grows downward. On a 200 by 100 area, a click at (50, 25) adds
        /// the point (0.25, 0.75).
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var p = Mouse.GetPosition(Nodes);
            reason = "Curve Point Added";
            Points.Add(new CurvePoint((float) (p.X / Nodes.ActualWidth),
                1f - (float) (p.Y / Nodes.ActualHeight)));
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes this run once, so a reload does not copy Param's values in
            // again.
            Loaded -= MainWindow_Loaded;
            reason = "Curve Loaded";
            foreach (var p in Param.Values)
            {
                Points.Add(new CurvePoint(p.X, p.Height));
            }

            // CollectionChanged is hooked only after the initial fill, so these points need their
            // PropertyChanged handlers attached by hand.
            foreach (var point in Points)
            {
                point.PropertyChanged += item_PropertyChanged;
            }

            List.SetBinding(ItemsControl.ItemsSourceProperty,
                new Binding
                {
                    Source = Points, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                    NotifyOnSourceUpdated = true, NotifyOnTargetUpdated = true
                });

            Points.CollectionChanged += Points_CollectionChanged;
            Refresh(true);
        }

        private void Points_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handlers move with the items, so removed points stop calling Refresh and added
            // points start calling it.
            if (e.OldItems != null)
                foreach (var item in e.OldItems)
                    ((CurvePoint)item).PropertyChanged -= item_PropertyChanged;
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                    ((CurvePoint)item).PropertyChanged += item_PropertyChanged;

            Refresh(true);
        }

        private void item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Refresh(true);
        }

        public event OnValueChangedHandler ValueChanged
        {
            // A lock-free compare-and-swap loop: if another thread replaced _valueChanged between
            // the read and the exchange, the loop retries with the new list.
            add
            {
                OnValueChangedHandler valueChanged;
                var comparand = _valueChanged;
                do
                {
                    valueChanged = comparand;
                    var value2 = (OnValueChangedHandler) Delegate.Combine(valueChanged, value);
                    comparand = Interlocked.CompareExchange(ref _valueChanged, value2, valueChanged);
                } while (comparand != valueChanged);
            }
            remove
            {
                OnValueChangedHandler valueChanged;
                var comparand = _valueChanged;
                do
                {
                    valueChanged = comparand;
                    var value2 = (OnValueChangedHandler) Delegate.Remove(valueChanged, value);
                    comparand = Interlocked.CompareExchange(ref _valueChanged, value2, valueChanged);
                } while (comparand != valueChanged);
            }
        }

        /// <summary>
        /// Raise the value changed event
        /// </summary>
        /// <param name="sender">The object raising the event</param>
        /// <param name="undoreason">Reason for undo</param>
        protected virtual void RaiseValueChanged(object sender, string undoreason)
        {
            // Fewer than two points leaves Param unchanged and raises nothing.
            if (Points == null || Points.Count < 2) return;
            // Param receives fresh CurvePoint copies sorted by X, and this happens even when there
            // are no subscribers.
            Param.Set(Points.OrderBy((a) => a.X).Select((a) => new CurvePoint(a.X, a.Height)).ToList());

            // Copying the handler to a local means a concurrent unsubscribe cannot null it between
            // the check and the call.
            var raiseEvent = _valueChanged;

            if (raiseEvent == null) return;

            raiseEvent(this, undoreason);
        }

        private void CurveSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Refresh(false);
        }

        private void CurveSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Refresh(false);
        }

        private Point CPointToPoint(CurvePoint b)
        {
            return new Point(b.X * Nodes.ActualWidth, b.Height * Nodes.ActualHeight);
        }
    }
}
