namespace DalsaTec.Gaea.UI.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using DalsaTec.Gaea.UI.Options;

    /// <summary>
    /// Menu item with a toolbox display mode
    /// </summary>
    public class ToolboxMenuItem : MenuItem
    {
        /// <summary>
        /// Toolbox Mode Setting property
        /// </summary>
        public static readonly DependencyProperty ToolboxModeProperty = DependencyProperty.Register(
            "ToolboxMode", typeof(ToolboxMode), typeof(ToolboxMenuItem), new PropertyMetadata(ToolboxMode.Iconic));

        /// <summary>
        /// The toolbox mode
        /// </summary>
        public ToolboxMode ToolboxMode
        {
            // Reads go through the dependency property system, so styles, bindings and inherited
            // values apply; an item never set falls back to Iconic from the registered metadata.
            get { return (ToolboxMode)GetValue(ToolboxModeProperty); }
            set { SetValue(ToolboxModeProperty, value); }
        }
    }
}
