using System.Windows;

namespace Gaea.Observer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
