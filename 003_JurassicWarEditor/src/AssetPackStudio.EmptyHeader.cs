using System.Windows;

namespace JurassicWar.Editor;

public sealed partial class AssetPackStudio : Window
{
}
