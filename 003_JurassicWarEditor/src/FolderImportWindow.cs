/*
 * Shows a confirmation dialog for a folder import, with one grid row for each source file of every
 * planned pose and one for each unmatched file with its reason. The constructor builds the whole
 * WPF layout in code: a header with the folder and pose counts, the grid, and a bottom bar with a
 * ticks-per-frame box and the Import and Cancel buttons. The caller passes in the plan and the
 * starting ticks. After the dialog closes with a true result, the caller reads the validated value
 * from Ticks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace JurassicWar.Editor;

/// <summary>
/// Confirmation for importing a folder of pose images: one row per file, so a skipped
/// file explains itself.
/// </summary>
internal sealed class FolderImportWindow : StudioToolWindow
{
    private readonly TextBox _ticks;
    /// <summary>
    /// Holds the constructor's ticks until Import is clicked with valid input, so it is only
    /// meaningful after a true DialogResult.
    /// </summary>
    internal int Ticks { get; private set; }

    internal FolderImportWindow(string folder, IReadOnlyList<FolderPoseImport.Pose> plan, IReadOnlyList<FolderPoseImport.Unmatched> unmatched, int ticks)
    {
        Title = "Import folder";
        Width = 820;
        Height = 560;
        MinWidth = 600;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.FindResource("StudioSurface");
        Foreground = (Brush)Application.Current.FindResource("StudioText");

        var root = new DockPanel { Margin = new Thickness(14) };
        Content = root;

        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        head.Children.Add(new TextBlock { Text = folder, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        // Counts leave out poses that carry a Problem. For example, a plan of 5 poses with 1
        // problem gives 4, and 0 disables the Import button.
        int poses = plan.Count(p => p.Problem == null);
        int anims = plan.Count(p => p.Problem == null && p.Animation);
        int hd = plan.Count(p => p.Problem == null && p.Hd);
        head.Children.Add(new TextBlock
        {
            Text = $"{poses} pose(s) will be imported: {anims} animation(s), {hd} from HD images. Poses and files with a note are skipped.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
        });

        // Flattened so every source file has a row of its own, frame numbers included.
        var rows = plan.SelectMany(p => p.Files.Select((f, i) => new Row(
            f.File,
            p.Label,
            p.Animation ? (f.SourceFrames > 1 ? $"1–{f.SourceFrames}" : (i + 1).ToString()) : "",
            $"{f.Width} × {f.Height}",
            p.Hd ? "HD" : "Classic",
            p.Problem ?? "")))
            // Files that match no pose or cannot be read get a row with the reason.
            .Concat(unmatched.Select(u => new Row(u.File, "", "", "", "", u.Reason))).ToList();

        // In the rows built above, a file in an animated pose with SourceFrames of 3 shows "1–3",
        // and a single-frame file shows its position, so the second file shows 2. Non-animated
        // poses and unmatched files leave Frame empty.
        var grid = new DataGrid
        {
            ItemsSource = rows,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            CanUserAddRows = false,
        };
        // The Type header binds to the Row property Kind; the other headers match their property
        // names.
        foreach (var (header, path) in new[] { ("File", "File"), ("Pose", "Pose"), ("Frame", "Frame"), ("Size", "Size"), ("Type", "Kind"), ("Note", "Note") })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) });

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        // IsDefault lets Enter trigger Import, and the IsCancel button closes the dialog without a
        // true result.
        var ok = new Button { Content = "Import", Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 6, 0), IsDefault = true, IsEnabled = poses > 0 };
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 5, 14, 5), IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        var tickRow = new StackPanel { Orientation = Orientation.Horizontal };
        bottom.Children.Add(tickRow);
        tickRow.Children.Add(new TextBlock { Text = "Ticks per frame · 55 ms", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        _ticks = new TextBox { Text = ticks.ToString(), Width = 50 };
        tickRow.Children.Add(_ticks);
        tickRow.Children.Add(new TextBlock
        {
            Text = "Animated GIF/WebP files keep their own timing.",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = (Brush)Application.Current.FindResource("StudioMuted"),
        });

        // The grid is added last because a DockPanel's last child fills the space left after the
        // docked header and bottom bar.
        root.Children.Add(grid);

        Ticks = ticks;
        ok.Click += (_, _) =>
        {
            // Input such as "0", "121" or "abc" shows the message and keeps the dialog open. Input
            // such as "8" sets Ticks to 8 and closes it with a true result.
            if (!int.TryParse(_ticks.Text, out int t) || t is < 1 or > 120)
            {
                MessageBox.Show(this, "Frame ticks must be 1–120.", Title, MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            Ticks = t;
            DialogResult = true;
        };
    }

    /// <summary>
    /// Every column is a preformatted string, so unmatched files can simply leave the pose fields
    /// empty.
    /// </summary>
    internal sealed record Row(string File, string Pose, string Frame, string Size, string Kind, string Note);
}
