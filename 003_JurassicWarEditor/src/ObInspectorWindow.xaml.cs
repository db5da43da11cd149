/*
 * Inspector window that binds its XAML to the supplied item collection.
 */
using System.Collections;
using Window = System.Windows.Window;

namespace JurassicWar.Editor;

public partial class ObInspectorWindow : Window
{
    public ObInspectorWindow(IEnumerable items) { InitializeComponent(); DataContext = items; }
}
