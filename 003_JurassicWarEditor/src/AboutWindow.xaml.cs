using System;
using System.Linq;
using System.Windows;

namespace JurassicWar.Editor;

/// <summary>About window. The version string comes from the assembly that holds <see cref="MainWindow"/>.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
    }
}
