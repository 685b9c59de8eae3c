/*
 * A WPF control that shows progress as a grid of rectangles inside the templated UniformGrid named
 * PART_ProgressContainer. OnApplyTemplate finds that grid, and the Loaded handler then runs
 * LoadControl: SetValues resolves brushes and styles from resources and shapes the grid,
 * SetInitialVisual builds DotsCount rectangles, and UpdateVisual paints them. Any later change to
 * Value repaints through OnValueChanged. In infinite mode a 200 ms System.Timers.Timer posts each
 * tick to the dispatcher, where it steps Value by one and wraps it back to Min at Max.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Timers;
using DalsaTec.Gaea.Controls;
using Timer = System.Timers.Timer;

namespace DalsaTec.Gaea.Controls
{
    public class QProgress : Control
    {
        /// <summary>
        /// Both Min and Max default to 0.0f. Lines mode divides by Max - Min, and the infinite loop
        /// wraps when Value equals Max, so callers set both before use.
        /// </summary>
        public static readonly DependencyProperty MinProperty =
    DependencyProperty.Register("Min", typeof(float), typeof(QProgress),
        new PropertyMetadata(0.0f));

        public static readonly DependencyProperty MaxProperty =
            DependencyProperty.Register("Max", typeof(float), typeof(QProgress),
                new PropertyMetadata(0.0f));

        public float Min
        {
            get { return (float)GetValue(MinProperty); }
            set { SetValue(MinProperty, value); }
        }

        public float Max
        {
            get { return (float)GetValue(MaxProperty); }
            set { SetValue(MaxProperty, value); }
        }
        /// <summary>
        /// Every change calls OnValueChanged. In Dots mode, Value is compared directly with
        /// rectangle indexes and is not scaled by Min and Max.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
    DependencyProperty.Register("Value", typeof(float), typeof(QProgress),
        new PropertyMetadata(0.0f, OnValueChanged));

        public float Value
        {
            get { return (float)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        /// <summary>
        /// This only repaints. UpdateVisual returns early until the template is applied and the
        /// rectangles have been built.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uniformGrid = (QProgress)d;
            uniformGrid.UpdateVisual();
        }

        /// <summary>
        /// This sets how many rectangles SetInitialVisual builds and, in Lines mode, the column
        /// count. There is no change callback, so a new count takes effect only when LoadControl
        /// runs again.
        /// </summary>
        public static readonly DependencyProperty DotsCountProperty =
            DependencyProperty.Register("DotsCount", typeof(int), typeof(QProgress),
                new PropertyMetadata(0));

        public int DotsCount
        {
            get { return (int)GetValue(DotsCountProperty); }
            set { SetValue(DotsCountProperty, value); }
        }
        public static readonly DependencyProperty RowsCountProperty =
            DependencyProperty.Register("RowsCount", typeof(int), typeof(QProgress),
                new PropertyMetadata(0));

        public int RowsCount
        {
            get { return (int)GetValue(RowsCountProperty); }
            set { SetValue(RowsCountProperty, value); }
        }
        public static readonly DependencyProperty ProgressModeProperty =
          DependencyProperty.Register("ProgressMode", typeof(ProgressMode), typeof(QProgress),
              new PropertyMetadata(ProgressMode.Lines));

        public ProgressMode ProgressMode
        {
            get { return (ProgressMode)GetValue(ProgressModeProperty); }
            set { SetValue(ProgressModeProperty, value); }
        }
        /// <summary>
        /// OnApplyTemplate assigns this. While it is null, SetValues, SetInitialVisual and
        /// UpdateVisual all return without doing anything.
        /// </summary>
        public UniformGrid ProgressContainer = null;
        /// <summary>
        /// SetValues fills this from resources only when it is null, so a brush set before the
        /// control loads is kept.
        /// </summary>
        public Brush HotBrush
        {
            get;
            set;
        }
        public Brush FillBrush
        {
            get;
            set;
        }
        public Brush EmptyBrush;
        public Style ProgressDotStyle;
        public Style ProgressLineStyle;
        /// <summary>
        /// SetValues resets this to 2. It is each rectangle's width, and in Dots mode also its
        /// height.
        /// </summary>
        public int SliceWidth = 2;
        public bool IsControlLoaded = false;
        /// <summary>
        /// Makes the control look up its default style keyed by its own type.
        /// </summary>
        static QProgress()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(QProgress), new FrameworkPropertyMetadata(typeof(QProgress)));
        }
        /// <summary>
        /// Holds the same rectangles as the grid's children, in the same order, so UpdateVisual can
        /// index them by position.
        /// </summary>
        List<Rectangle> rects = new List<Rectangle>(50);
        public QProgress()
        {
            Loaded += QProgress_Loaded;
            Unloaded += QProgress_Unloaded;
        }
        public QProgress(ProgressMode progressMode=ProgressMode.Lines)
        {
            ProgressMode = progressMode;
            Loaded += QProgress_Loaded;
            Unloaded += QProgress_Unloaded;
        }
        /// <summary>
        /// Elapsed is raised off the UI thread, so the handler posts its work through the
        /// Dispatcher. The handler is attached only in StartInfinite.
        /// </summary>
        Timer timer = new Timer(TimeSpan.FromMilliseconds(200).TotalMilliseconds);
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // If the template has no part with this name, the field stays null and the control
            // draws nothing. A part of another type makes the cast throw.
            ProgressContainer = (UniformGrid)Template.FindName("PART_ProgressContainer", this);
        }

        /// <summary>
        /// Unloaded stops the timer, so loading again restarts it when infinite mode was still on.
        /// </summary>
        private void QProgress_Loaded(object sender, RoutedEventArgs e)
        {
            IsControlLoaded = true;
            LoadControl();
            if (IsInfiniteRunning)
                timer.Start();
        }

        private void QProgress_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
        }
        /// <summary>
        /// The order matters: SetInitialVisual uses the styles that SetValues resolves, and
        /// UpdateVisual needs the rectangles. If a resource key is missing, FindResource throws,
        /// the remaining steps are skipped and the exception is swallowed here.
        /// </summary>
        public void LoadControl()
        {
            try
            {
                SetValues();

                SetInitialVisual();

                UpdateVisual();
            }
            catch (Exception)
            {
            }
        }

        public void SetValues()
        {
            if (ProgressContainer == null)
                return;

            EmptyBrush = (Brush)FindResource("QProgress-Empty");

            if (FillBrush == null)
                FillBrush = (Brush)FindResource("Accent-Blue");

            if (HotBrush == null)
                HotBrush = (Brush)FindResource("Accent-Primary");

            ProgressDotStyle = (Style)FindResource("QProgress-Dot");
            ProgressLineStyle = (Style)FindResource("QProgress-Line");

            SliceWidth = 2;
            // Lines mode uses one row of DotsCount columns. Dots mode fixes 4 rows and sets
            // Columns to 0, so UniformGrid derives the columns from the child count: 20 dots give
            // 5 columns.
            if (ProgressMode == ProgressMode.Lines)
            {
                ProgressContainer.Rows = 1;
                ProgressContainer.Columns = DotsCount;
            }
            else
            {
                ProgressContainer.Columns = 0;
                ProgressContainer.Rows = 4;
            }
        }
        public bool IsInfiniteRunning
        {
            get;
            set;
        }
        /// <summary>
        /// The guard prevents a second start. Removing the handler before adding it keeps exactly
        /// one subscription across repeated start and stop cycles. Note that Value restarts at 0,
        /// not at Min.
        /// </summary>
        public void StartInfinite()
        {
            if (IsInfiniteRunning)
                return;

            Value = 0;
            timer.Elapsed -= Timer_Elapsed;
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
            IsInfiniteRunning = true;
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Value may only be changed on the UI thread. Example: with Min 0 and Max 10, Value
            // runs 1 through 9, and the step that reaches 10 sets it back to 0.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                Value += 1;
                if (Value == Max)
                    Value = Min;
            }));
        }
        public void StopInfinite()
        {
            IsInfiniteRunning = false;
            timer.Stop();
            Value = 0;
        }
        /// <summary>
        /// Clears the grid and rects together so they stay in step. Line heights come from the line
        /// style, while dots are made square.
        /// </summary>
        public void SetInitialVisual()
        {
            if (ProgressContainer == null)
                return;
            ProgressContainer.Children.Clear();
            rects.Clear();
            for (int i = 0; i < DotsCount; i++)
            {
                Rectangle slice = new Rectangle()
                {
                    Width = SliceWidth
                };

                if (ProgressMode == ProgressMode.Lines)
                {
                    slice.Style = this.ProgressLineStyle;
                }
                else
                {
                    slice.Style = this.ProgressDotStyle;

                    slice.Height = SliceWidth;
                }
                ProgressContainer.Children.Add(slice);
                rects.Add(slice);
            }
        }
        /// <summary>
        /// Read only in Dots mode, where it paints the rectangle whose index equals Value with
        /// HotBrush.
        /// </summary>
        public bool LastHot
        {
            get;
            set;
        }
        public void UpdateVisual()
        {
            if (ProgressContainer == null || DotsCount == 0 || rects.Count <= 0)
                return;

            if (ProgressMode == ProgressMode.Lines)
            {
                // Example: with Min 0, Max 100, Value 45 and DotsCount 20, percent is 0.45 and
                // hotIndex is (int)9.0 = 9, so rectangles 0 to 8 are filled. A Value below Min
                // gives a negative index, which is clamped to 0.
                var percent = (Value - Min) / (Max - Min);

                var hotIndex = (int)(DotsCount * percent);

                hotIndex = Math.Max(0, hotIndex);
                for (int i = 0; i < rects.Count; i++)
                {
                    rects[i].Fill = i < hotIndex ? FillBrush : EmptyBrush;
                }
            }
            else
            {
                for (int i = 0; i < rects.Count; i++)
                {
                    // Example: with Value 3, rectangles 0 to 3 (four of them) are filled, and with
                    // LastHot set, rectangle 3 gets HotBrush. With Value 3.5, rectangles 0 to 3
                    // are filled and none is hot, because no index equals 3.5.
                    rects[i].Fill = i <= Value ? FillBrush : EmptyBrush;

                    if (LastHot && i == Value)
                    {
                        rects[i].Fill = HotBrush;
                    }
                }
            }
        }
    }
}
