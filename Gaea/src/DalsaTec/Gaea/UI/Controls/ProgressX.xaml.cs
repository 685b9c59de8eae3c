/*
 * Draws a progress indicator as rectangles placed in a UniformGrid taken from the control
 * template, either as one stacked column of lines or as a four-column grid of dots. Loading reads
 * brushes and styles from resources, shapes the grid, builds one rectangle per DotsCount and then
 * paints them. After that, every change to Value repaints through the property callback. Lines
 * mode fills a share of rectangles in proportion to where Value sits between Min and Max, while
 * dots mode compares each rectangle's index directly to Value. An optional timer loop raises Value
 * in steps of 10 and wraps it, giving an endless animation until stopped.
 */
using DalsaTec.Gaea.UI.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DalsaTec.Gaea.UI.Controls;

/// <summary>
/// *** 
/// In XAML:
/// <syncr:ProgressX DotsCount="200" ProgressMode="Lines"/>
/// *** 
/// In Code behind
///  var progress = new ProgressX(){ProgressMode = ProgressMode.Dots};
///  this.Content = progress;
/// *** 
/// Sample use:
///      ProgressX progress = new ProgressX();
///      progress.LoadControl();
///      progress.Max = count;
///      
///      for (int i = 0; i < count; i++)
///      {
///          if(i==(count/2))
///          await Task.Delay(3000);
///          else
///          await Task.Delay(300);
///          progress.Value = i;           
///      } 
/// </summary>
public class ProgressX : Control
{
    public static readonly DependencyProperty MinProperty = DependencyProperty.Register(nameof(Min), typeof(float), typeof(ProgressX), new PropertyMetadata(0f));
    public static readonly DependencyProperty MaxProperty = DependencyProperty.Register(nameof(Max), typeof(float), typeof(ProgressX), new PropertyMetadata(0f));
    /// <summary>
    /// Only Value has a change callback, so changing Min, Max, DotsCount or ProgressMode repaints
    /// nothing until the next Value change or LoadControl call.
    /// </summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(float), typeof(ProgressX), new PropertyMetadata(0f, OnValueChanged));
    public static readonly DependencyProperty DotsCountProperty = DependencyProperty.Register(nameof(DotsCount), typeof(int), typeof(ProgressX), new PropertyMetadata(0));
    public static readonly DependencyProperty RowsCountProperty = DependencyProperty.Register(nameof(RowsCount), typeof(int), typeof(ProgressX), new PropertyMetadata(0));
    public static readonly DependencyProperty ProgressModeProperty = DependencyProperty.Register(nameof(ProgressMode), typeof(ProgressMode), typeof(ProgressX), new PropertyMetadata(default(ProgressMode)));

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

    public float Value
    {
        get { return (float)GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }

    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ProgressX progressBar = (ProgressX)d;
        progressBar.UpdateVisual();
    }

    public int DotsCount
    {
        get { return (int)GetValue(DotsCountProperty); }
        set { SetValue(DotsCountProperty, value); }
    }
    public int RowsCount
    {
        get { return (int)GetValue(RowsCountProperty); }
        set { SetValue(RowsCountProperty, value); }
    }
    public ProgressMode ProgressMode
    {
        get { return (ProgressMode)GetValue(ProgressModeProperty); }
        set { SetValue(ProgressModeProperty, value); }
    }

    /// <summary>
    /// Stays null until OnApplyTemplate finds the template part, and SetValues and SetInitialVisual
    /// dereference it without a check.
    /// </summary>
    public UniformGrid ProgressContainer = null;
    public Brush EmptyBrush = null;

    private Brush hotBrush = null;
    public Brush HotBrush
    {
        get { return hotBrush; }
        set { hotBrush = value; }
    }

    private Brush fillBrush = null;
    public Brush FillBrush
    {
        get { return fillBrush; }
        set { fillBrush = value; }
    }

    private List<Rectangle> rects = new List<Rectangle>();
    /// <summary>
    /// Ticks every 25 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI
    /// thread.
    /// </summary>
    private System.Timers.Timer timer = new System.Timers.Timer(25);
    public bool IsInfiniteRunning { get; set; } = false;
    public Style ProgressDotStyle = null;
    public Style ProgressLineStyle = null;
    public int SliceWidth = 0;

    static ProgressX()
    {
        // Makes the control use the default style keyed by its own type, and that template is
        // expected to contain PART_ProgressContainer.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressX), new FrameworkPropertyMetadata(typeof(ProgressX)));
    }
    public ProgressX()
    {
        this.Loaded += ProgressX_Loaded;
        this.Unloaded += ProgressX_Unloaded;
    }
    public ProgressX(ProgressMode progressMode = ProgressMode.Lines)
    {
        // The mode is set before Loaded, so SetValues and SetInitialVisual pick the matching grid
        // layout and rectangle style.
        ProgressMode = progressMode;
        this.Loaded += ProgressX_Loaded;
        this.Unloaded += ProgressX_Unloaded;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // GetTemplateChild returns null if the part is missing, and the cast throws if the part is
        // not a UniformGrid.
        ProgressContainer = (UniformGrid)GetTemplateChild("PART_ProgressContainer");
    }

    private void ProgressX_Loaded(object sender, RoutedEventArgs e)
    {
        IsControlLoaded = true;
        // Every Loaded event rebuilds the rectangles and repaints. Restarting the timer resumes an
        // infinite animation that Unloaded stopped.
        LoadControl();
        if (IsInfiniteRunning)
            timer.Start();
    }

    private void ProgressX_Unloaded(object sender, RoutedEventArgs e)
    {
        timer.Stop();
    }

    public bool IsControlLoaded = false;

    public void LoadControl()
    {
        SetValues();
        SetInitialVisual();
        UpdateVisual();
    }

    public void SetValues()
    {
        // EmptyBrush is replaced on every load, while FillBrush and HotBrush keep any value the
        // caller assigned. FindResource throws when a key cannot be resolved.
        EmptyBrush = (Brush)FindResource("HighlightBrushLight");

        if (FillBrush == null)
            FillBrush = (Brush)FindResource("AccentBrush");
        if (HotBrush == null)
            HotBrush = (Brush)FindResource("HighlightBrush");

        ProgressDotStyle = (Style)FindResource("ProgressDot");
        ProgressLineStyle = (Style)FindResource("ProgressLine");
        // This overwrites any SliceWidth set before loading. It becomes each rectangle's width,
        // and also the height of dots.
        SliceWidth = 20;
        if (this.ProgressMode == ProgressMode.Lines)
        {
            ProgressContainer.Columns = 1;
            ProgressContainer.Rows = DotsCount;
        }
        else
        {
            // With Rows at 0, UniformGrid works out the row count from the number of children. For
            // example, 10 dots in 4 columns give 3 rows.
            ProgressContainer.Rows = 0;
            ProgressContainer.Columns = 4;
        }
    }

    public void StartInfinite()
    {
        // The early return stops a second start from resetting Value while the loop is already
        // running.
        if (IsInfiniteRunning) return;

        Value = 0;
        IsInfiniteRunning = true;
        // Removing the handler before adding it keeps it attached once, even after repeated stop
        // and start cycles.
        timer.Elapsed -= Timer_Elapsed;
        timer.Elapsed += Timer_Elapsed;
        timer.Start();
    }

    private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        //Need to do this if event handler is in timer
        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            if (!IsInfiniteRunning) return;
            // Value is a dependency property, so it must be changed on the UI thread; the
            // dispatched action does that. The flag check drops ticks that were queued before
            // StopInfinite ran.
            Value += 10;
            // Wrap-around happens once Value reaches or passes Max after steps of 10 from 0.
            if (Value >= Max)
                Value = Min;
        }));
    }

    public void StopInfinite()
    {
        IsInfiniteRunning = false;
        // Setting Value to 0 triggers the callback, which repaints the control in its empty state.
        Value = 0;
        timer.Stop();
    }

    public void SetInitialVisual()
    {
        // Clearing both lists keeps rects in the same order as the grid children, so the indexes
        // used in UpdateVisual match the rectangles on screen.
        ProgressContainer.Children.Clear();
        rects.Clear();
        for (int i = 0; i < DotsCount; i++)
        {
            Rectangle rect = new Rectangle();
            rect.Width = SliceWidth;
            if (this.ProgressMode == ProgressMode.Lines)
            {
                // Lines get no explicit height here; the style and the grid row decide it.
                rect.Style = ProgressLineStyle;
            }
            else
            {
                rect.Style = ProgressDotStyle;
                rect.Height = SliceWidth;
            }

            ProgressContainer.Children.Add(rect);

            rects.Add(rect);
        }
    }

    public bool LastHot { get; set; } = false;


    public void UpdateVisual()
    {
        if (ProgressContainer == null) return;
        // The loops walk rects, not DotsCount, so a DotsCount changed without a reload cannot
        // index past rects.
        if (DotsCount == 0 || rects.Count <= 0) return;



        if (this.ProgressMode == ProgressMode.Lines)
        {
            //Diff
            double diff = (Value - Min) / (Max - Min);

            //create index
            var index = Math.Max(0, (int)(DotsCount * diff));

            // Example: Min 0, Max 100, Value 25 and DotsCount 20 give diff 0.25 and index 5, so
            // rects 0 to 4 are filled. A Value below Min gives a negative product that Math.Max
            // raises to 0. An index above the count simply fills every rectangle.
            for (int i = 0; i < rects.Count; i++)
            {
                rects[i].Fill = (i < index) ? FillBrush : EmptyBrush;
            }
        }
        else
        {
            for (int i = 0; i < rects.Count; i++)
            {
                // In this mode Value counts rectangles rather than a position between Min and Max.
                // Value 3 fills rects 0 to 3. Value 2.5 fills rects 0 to 2, and because no index
                // equals 2.5, no rectangle turns hot.
                rects[i].Fill = (i <= Value) ? FillBrush : EmptyBrush;
                //check for hotspot on last index
                if (LastHot && i == Value)
                {
                    // When LastHot is on, this replaces the fill just applied, marking the
                    // rectangle whose index equals Value as the leading one.
                    rects[i].Fill = HotBrush;

                }
            }
        }
    }
}
