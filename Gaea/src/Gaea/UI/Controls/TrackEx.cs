/*
 * Derives TrackEx from the WPF Track primitive, with only an empty constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gaea.UI.Controls
{
    public class TrackEx : Track
    {
        public TrackEx()
        {
        }
    }
}
