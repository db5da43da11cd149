using System.Windows;

namespace JurassicWar.Editor;

/// <summary>Interaction logic for App.xaml</summary>
public partial class App : Application
{
}
