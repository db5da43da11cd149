/*
 * Plain guide window that only loads its XAML-defined content.
 */
using System.Windows;

namespace JurassicWar.Editor;

public partial class GuideWindow : Window
{
    public GuideWindow()
    {
        InitializeComponent();
    }
}
