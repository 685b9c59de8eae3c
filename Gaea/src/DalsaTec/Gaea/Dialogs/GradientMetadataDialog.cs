/*
 * Shows one gradient from a GradientLibrary, lets the user edit its nickname, notes, tags and
 * favorite and hidden flags, and writes them back. Construction resolves the library, either the
 * shared one from PluginRegistry or one passed in, and applies the dark theme. It then builds the
 * XAML controls, and Populate looks the entry up by id to fill them. BuildAnalysis rebuilds the
 * read-only analysis panel from scratch, adding headings through Section and bar rows through
 * Score. Save_Click parses the form and calls SetMetadata, closing the dialog on success and
 * keeping it open with an error box on failure.
 */
namespace DalsaTec.Gaea.Dialogs;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaTec.Gaea.Controls;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

/// <summary>Editable metadata and analysis view for persistent gradients.</summary>
public partial class GradientMetadataDialog
{
    /// <summary>
    /// Only the id is kept, so Populate and Save_Click each resolve the entry through the library
    /// rather than holding an entry object.
    /// </summary>
    private readonly Guid _id;
    private readonly GradientLibrary _library;
    private readonly SatMapPreview _preview;
    /// <summary>
    /// Filled on the first Score call; because of ??=, a null result (key present but not a
    /// SolidColorBrush) is looked up again on the next row.
    /// </summary>
    private SolidColorBrush? BlackBrush;
    private System.Windows.Media.FontFamily mono;

    /// <summary>Creates the dialog for a gradient of the shared library.</summary>
    public GradientMetadataDialog(Guid id) : this(id, PluginRegistry.Gradients
        ?? throw new InvalidOperationException("CLUT library is not loaded."))
    {
        Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, theme: Dark.Net.Theme.Dark);
    }

    /// <summary>
    /// A null library is rejected before any window setup runs.
    /// </summary>
    public GradientMetadataDialog(Guid id, GradientLibrary library)
    {
        this._id = id;
        this._library = library ?? throw new ArgumentNullException(nameof(library));
        Dark.Net.DarkNet.Instance.SetWindowThemeWpf(this, theme: Dark.Net.Theme.Dark);
        // Must run before Populate, which writes to the controls this creates.
        InitializeComponent();
        Populate();
    }

    /// <summary>Fills every control from the entry's current state.</summary>
    private void Populate()
    {
        // An unknown id throws out of the constructor, so the dialog is never shown for a missing
        // entry.
        var e = this._library.Get(this._id) ?? throw new ArgumentException($"Gradient {this._id} was not found.", nameof(this._id));

        Title = $"Gradient Metadata - {e.DisplayName}";
        this.OriginalNameText.Text = e.Name;
        this.KindText.Text = e.IsBuiltIn ? "Built-in · 512 colors" : "Custom · 512 colors";
        this.GradientImage.ImageSource = GradientBitmap.Create(e.Colors);
        this.NicknameBox.Text = e.Nickname ?? "";
        this.NotesBox.Text = e.Notes ?? "";
        // Joined with ", " so that Save_Click's comma split with trimming gives back the same
        // tags, e.g. ["rock","dry"] -> "rock, dry" -> ["rock","dry"].
        this.TagsBox.Text = string.Join(", ", e.Tags);
        this.FavoriteCheck.IsChecked = e.IsFavorite;
        this.HiddenCheck.IsChecked = e.IsHidden;
        BuildAnalysis(e.Analysis);
    }

    /// <summary>Renders the themed score bars from an analysis
    /// snapshot; shows a placeholder when there is none.</summary>
    private void BuildAnalysis(GradientAnalysis? a)
    {
        // Cleared first so that a repeated call replaces the rows instead of appending to them.
        AnalysisPanel.Children.Clear();
        if (a is null)
        {
            AnalysisPanel.Children.Add(new TextBlock { Text = "Analysis is unavailable." });
            return;
        }
        // The first three headings are added even when their group is null, so a heading can
        // appear with no rows; the dominant-colors heading appears only when at least one color
        // exists.
        Section("Terrain suitability");
        var p = a.Presence;
        if (p is not null)
        {
            Score("Vegetation", p.Vegetation);
            Score("Water", p.Water);
            Score("Sand", p.Sand);
            Score("Snow / Ice", p.SnowIce);
            Score("Soil / Clay", p.SoilClay);
            Score("Mineral / Ore", p.MineralOre);
            Score("Lava / Heat", p.LavaHeat);
        }
        Section("Color properties");
        var pr = a.Properties;
        if (pr is not null)
        {
            Score("Warmth", pr.Warm);
            Score("Coolness", pr.Cool);
            Score("Contrast", pr.Contrast);
            Score("Saturation", pr.Saturation);
            Score("Brightness", pr.Brightness);
            Score("Brightness range", pr.BrightnessRange);
            Score("Neutral coverage", pr.NeutralCoverage);
            Score("Complexity", pr.ColorComplexity);
            Score("Smoothness", pr.Smoothness);
        }
        Section("Color flow");
        var d = a.Direction;
        if (d is not null)
        {
            Score("Dark to light", d.DarkToLight);
            Score("Light to dark", d.LightToDark);
            Score("Mixed", d.NonMonotonic);
        }
        var dom = a.DominantColors;
        if (dom is not null && dom.Count > 0)
        {
            Section("Dominant colors");
            AnalysisPanel.Children.Add(new TextBlock
            {
                Text = string.Join(", ", a.DominantColors),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        AnalysisPanel.Children.Add(new TextBlock
        {
            Text = "Scores are heuristic color characteristics, not measured material percentages.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.65,
            Margin = new Thickness(0, 8, 0, 0),
        });
    }

    /// <summary>Adds a subheading to the analysis list.</summary>
    private void Section(string title) =>
        AnalysisPanel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 7),
        });

    /// <summary>Adds one labeled progress row (0..1 -> percent bar).</summary>
    private void Score(string name, double value)
    {
        BlackBrush ??= FindResource("Dark1") as SolidColorBrush;
        // FindResource throws if the key is missing, unlike the TryFindResource lookup used for
        // bar colors below.
        mono ??= FindResource("Font-Monospace") as System.Windows.Media.FontFamily;
        // Non-finite values (NaN, infinity) become 0; the rest are clamped to 0..1 and scaled,
        // e.g. 0.734 -> 73.4, 1.2 -> 100, -0.1 -> 0.
        double percent = double.IsFinite(value) ? Math.Clamp(value, 0, 1) * 100 : 0;
        var grid = new DockPanel
        {
            Margin = new Thickness(0, 0, 0, 5),
            LastChildFill = true,
        };
        var label = new TextBlock { Text = name, Width = 130, VerticalAlignment = VerticalAlignment.Center };
        var number = new TextBlock
        {
            Text = (percent / 100.0).ToString("0.00", CultureInfo.InvariantCulture),
            FontFamily = mono,
            Width = 40,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bar = new ProgressBar
        {
            Background = this.BlackBrush,
            Minimum = 0,
            Maximum = 100,
            Value = percent,
            Height = 10,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The color is chosen by the label text, so a label in BuildAnalysis that has no match
        // here falls back to MarkTeal.
        string brushName = name switch
        {
            "Vegetation" => "MarkGreen",
            "Water" => "MarkBlue",
            "Sand" => "MarkYellow",
            "Snow / Ice" => "MarkTeal",
            "Soil / Clay" => "MarkBrown",
            "Mineral / Ore" => "MarkGray",
            "Lava / Heat" => "MarkOrange",
            "Warmth" => "MarkLightOrange",
            "Coolness" => "MarkDarkBlue",
            "Contrast" => "MarkMagenta",
            "Saturation" => "MarkPink",
            "Brightness" => "MarkYellow",
            "Brightness range" => "MarkDarkYellow",
            "Neutral coverage" => "MarkGray",
            "Complexity" => "MarkPurple",
            "Smoothness" => "MarkOlive",
            "Dark to light" => "MarkLime",
            "Light to dark" => "MarkDarkBlue",
            "Mixed" => "MarkTan",
            _ => "MarkTeal",
        };
        // A missing brush key leaves the bar's default foreground instead of throwing.
        if (TryFindResource(brushName) is System.Windows.Media.Brush brush)
        {
            bar.Foreground = brush;
        }
        // Label docks left and the number right; the bar is added last, so LastChildFill stretches
        // it over the width between them.
        DockPanel.SetDock(label, Dock.Left);
        DockPanel.SetDock(number, Dock.Right);
        grid.Children.Add(label);
        grid.Children.Add(number);
        grid.Children.Add(bar);
        AnalysisPanel.Children.Add(grid);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Trimming happens before empty entries are dropped, so "a, ,b," gives ["a","b"].
            string[] tags = this.TagsBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // An indeterminate checkbox (null) counts as false.
            bool favorite = this.FavoriteCheck.IsChecked ?? false;
            this._library.SetMetadata(this._id, this.NicknameBox.Text, this.NotesBox.Text,
                tags, favorite, this.HiddenCheck.IsChecked ?? false);
            if (this._preview is not null)
            {
                this._preview.IsFavorite = favorite;
            }
            // Setting DialogResult closes the dialog and makes ShowDialog return true; this is
            // reached only when SetMetadata did not throw.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any failure is shown and the dialog stays open, keeping the user's edits.
            MboxService.MBox(
                this,
                ex.Message,
                "Could not save gradient metadata",
                MessageBoxButton.OK,
                QTaskDialogIcon.Error);
        }
    }
}
