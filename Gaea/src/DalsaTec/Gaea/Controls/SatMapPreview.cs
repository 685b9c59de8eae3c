/*
 * Carries one library gradient's identity, swatch, analysis and flags as a list item; DisplayLabel
 * builds its caption.
 */
using System.Windows.Media.Imaging;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

namespace DalsaTec.Gaea.Controls;

public sealed class SatMapPreview
{
    public Guid Id { get; init; }

    public int Index { get; init; }

    public string Name { get; init; } = "";

    public BitmapSource? Bitmap { get; init; }

    public GradientAnalysis? Analysis { get; init; }

    public double MatchScore { get; internal set; }

    public bool IsCustom { get; init; }

    public bool IsFavorite { get; set; }

    public string? Nickname { get; set; }

    /// <summary>
    /// Pads Index to three digits and puts a nonblank Nickname in front. Index 7 with nickname Dune
    /// gives "Dune  ·  007"; without a nickname it gives "007".
    /// </summary>
    public string DisplayLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Nickname))
                return $"{Nickname}  ·  {Index:000}";

            return $"{Index:000}";
        }
    }
}
