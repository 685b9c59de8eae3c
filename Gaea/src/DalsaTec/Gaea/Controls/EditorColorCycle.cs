/*
 * Tracks a position in three named palettes of eight colors each and resolves the brush resource
 * for that position, looking first on the owner element and then on the application. AdvanceColor
 * wraps from the eighth color back to the first within the same palette, while NextPalette and
 * Reset also restart at the first color.
 */
using System.Windows;
using System.Windows.Media;

namespace DalsaTec.Gaea.Controls;

internal sealed class EditorColorCycle {
  private const int ColorsPerPalette = 8;
  private static readonly string[] Palettes = ["ParamsY", "ParamsX", "ParamsZ"];
  private readonly FrameworkElement resourceOwner;
  private int paletteIndex;
  private int colorIndex;

  public EditorColorCycle(FrameworkElement resourceOwner) {
    ArgumentNullException.ThrowIfNull(resourceOwner);
    this.resourceOwner = resourceOwner;
  }

  public int PaletteIndex => paletteIndex;
  public int ColorIndex => colorIndex;

  public Brush? CurrentBrush {
    get {
      // Resource numbers run 1–8 while colorIndex runs 0–7, so palette index 1 with color index 0
      // gives "ParamsX-Color1".
      var key = $"{Palettes[paletteIndex]}-Color{colorIndex + 1}";
      return resourceOwner.TryFindResource(key) as Brush
             ?? Application.Current.TryFindResource(key) as Brush
             ?? throw new InvalidOperationException($"Editor color resource '{key}' was not found.");
    }
  }

  public void Reset(int initialPalette = 0) {
    paletteIndex = NormalizePalette(initialPalette);
    colorIndex   = 0;
  }

  public void ResetColor() => colorIndex = 0;

  public void NextPalette() {
    paletteIndex = (paletteIndex + 1) % Palettes.Length;
    colorIndex   = 0;
  }

  public void AdvanceColor() => colorIndex = (colorIndex + 1) % ColorsPerPalette;

  private static int NormalizePalette(int index) {
    var normalized = index % Palettes.Length;
    // A C# remainder keeps the dividend's sign, so -1 % 3 is -1 and becomes 2, while 4 becomes 1.
    return normalized >= 0 ? normalized : normalized + Palettes.Length;
  }
}
