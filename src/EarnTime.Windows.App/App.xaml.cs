using System.Windows;

namespace EarnTime.Windows.App;

/// <summary>
/// The app's start: App.xaml opens MainWindow and holds the brushes it looks up by key.
/// </summary>
public partial class App : Application
{
}
