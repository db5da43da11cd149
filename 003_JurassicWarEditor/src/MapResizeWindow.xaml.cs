using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

/// <summary>
/// Interaction logic for MapResizeWindow.xaml
/// </summary>
public partial class MapResizeWindow : Window
{
}
