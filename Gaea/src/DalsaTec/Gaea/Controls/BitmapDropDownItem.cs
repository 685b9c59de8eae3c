// BitmapDropDownItem: one entry of a drop-down menu shown as a name with a preview bitmap (the viewport's height colour presets).
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace DalsaTec.Gaea.Controls;

public sealed class BitmapDropDownItem : INotifyPropertyChanged
{
    private bool isChecked;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; }

    public WriteableBitmap? Bitmap { get; set; }

    /// <summary>Raises PropertyChanged, so a menu item bound to it shows the new check state.</summary>
    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked == value) return;
            isChecked = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}
