/*
 * Binds keyboard gestures to editor tool commands and lets the user rebind them. RunHotkey166
 * turns a key press into a gesture string, finds the action whose stored gesture matches it, and
 * runs that action's command. SetHotkey166 checks and normalises a new gesture, turns away
 * reserved or already-bound keys, then stores it, refreshes the hints and saves the settings. The
 * hotkey window calls SetHotkey166 on each key press and rebuilds itself after a reset. A few
 * trigger helpers check spawnable units, camera durations and a pending draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using SkiaSharp;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using FontFamily = System.Windows.Media.FontFamily;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using Brushes = System.Windows.Media.Brushes;
using Thickness = System.Windows.Thickness;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Path = System.IO.Path;
using Brush = System.Windows.Media.Brush;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Border = System.Windows.Controls.Border;
using Grid = System.Windows.Controls.Grid;
using TextBlock = System.Windows.Controls.TextBlock;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsScrollBar = System.Windows.Forms.ScrollBar;
using Cursors = System.Windows.Input.Cursors;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    internal bool RunHotkey166(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys mods, bool repeat = false)
    {
        // a modifier key on its own is no hotkey.
        if (key >= System.Windows.Input.Key.LeftShift && key <= System.Windows.Input.Key.RightAlt) return false;
        string gesture = FormatGesture166(key, mods);
        // Empty values mean unbound and are skipped, and the match ignores case. With no match,
        // FirstOrDefault gives a default pair whose Key is null.
        string? id = _hotkeys166.FirstOrDefault(p => p.Value != "" && string.Equals(p.Value, gesture, StringComparison.OrdinalIgnoreCase)).Key;
        // A gesture bound to an id that has no registered command is not handled, so the caller
        // gets false and the key passes on.
        if (id == null || !_hotkeyCommands166.TryGetValue(id, out var cmd)) return false;
        // @167: a held key does not flood the tools any more.
        if (repeat && Fix167Map.HotkeyFix) return true;
        cmd();
        return true;
    }

    // @167: the editor's own and the Windows system keys.
    private static bool ReservedKey167(string gesture)
        => Hotkeys166.Reserved.Contains(gesture) || (Fix167Map.HotkeyFix && Fix167Map.ReservedKeys.Contains(gesture));

    // @166: returns null when applied, otherwise why the key could not be used.
    internal string? SetHotkey166(string id, string gesture)
    {
        if (!_hotkeys166.ContainsKey(id)) return "Unknown tool.";
        // An empty gesture clears the binding and skips every check, so clearing a known id always
        // succeeds.
        if (gesture != "")
        {
            if (!(ParseGesture166(gesture) is var (key, mods))) return "That is not a key.";
            // Formatting the parsed key again gives the same spelling RunHotkey166 builds. The
            // reserved check, the duplicate check and the stored value then all compare like with
            // like.
            gesture = FormatGesture166(key, mods);
            if (ReservedKey167(gesture))
                return gesture + " is a fixed editor key. Choose another key.";
            // Unlike the lookup in RunHotkey166, this skips the id being set, so binding an action
            // to the key it already has is accepted.
            string? other = _hotkeys166.FirstOrDefault(p => p.Key != id && string.Equals(p.Value, gesture, StringComparison.OrdinalIgnoreCase)).Key;
            if (other != null)
                return gesture + " is already used by "
                    + HotkeyActions166.First(a => a.Id == other).Label + ".";
        }
        // The value is stored first, then the hints are refreshed, then the settings are saved, so
        // both later steps see the new binding.
        _hotkeys166[id] = gesture;
        ApplyHotkeyHints166();
        SaveMapToolSettings166();
        return null;
    }

    /// <summary>
    /// Unknown or unbound ids both give "".
    /// </summary>
    internal string HotkeyOf166(string id) => _hotkeys166.GetValueOrDefault(id, "");

    private void OpenToolHotkeys166()
    {
        var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(14) };
        body.Children.Add(StudioUi.Note("Click a box and press the key (with Ctrl, Shift or Alt if you like). Backspace clears it. Keys do nothing while you type in a text field.", 0));
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        var message = StudioUi.Note("", 6);
        int row = 0;
        foreach (var item in HotkeyActions166)
        {
            // Actions with no registered command get no row. The reset below still writes their
            // default.
            if (!_hotkeyCommands166.ContainsKey(item.Id)) continue;
            grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            var label = new TextBlock { Text = item.Label, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            var box = new TextBox { Text = HotkeyOf166(item.Id), IsReadOnly = true, Margin = new Thickness(0, 3, 0, 3), ToolTip = "Press the new key here." };
            EditorLocalization.SetPreserveText(box, true);
            string id = item.Id;
            box.PreviewKeyDown += (_, e) =>
            {
                // Alt combinations arrive as Key.System, with the real key in SystemKey.
                var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
                e.Handled = true;
                if (key == System.Windows.Input.Key.Tab || key >= System.Windows.Input.Key.LeftShift && key <= System.Windows.Input.Key.RightAlt)
                {
                    // Tab is left unhandled so focus can still move between boxes. A modifier
                    // pressed alone is swallowed, so the box waits for the main key.
                    e.Handled = key != System.Windows.Input.Key.Tab;
                    return;
                }
                // Backspace gives "", which SetHotkey166 treats as clearing the binding. For any
                // other key, the modifiers are read at the moment of the press.
                string gesture = key == System.Windows.Input.Key.Back ? "" : FormatGesture166(key, System.Windows.Input.Keyboard.Modifiers);
                string? error = SetHotkey166(id, gesture);
                message.Text = error ?? (gesture == "" ? "Key removed." : "Saved.");
                // The box text is read back from the table, so a refused key leaves the old
                // binding shown.
                box.Text = HotkeyOf166(id);
            };
            Grid.SetRow(label, row);
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(label);
            grid.Children.Add(box);
            row++;
        }
        body.Children.Add(grid);
        body.Children.Add(message);
        var reset = new Button { Content = "Restore the default keys", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        body.Children.Add(reset);
        // The window is built before the reset handler is attached, so that handler can close it.
        var window = new StudioToolWindow { Title = "Tool hotkeys", Owner = this, Width = 440, Height = 640, ShowInTaskbar = false, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Content = new System.Windows.Controls.ScrollViewer { Content = body, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto } };
        reset.Click += (_, _) =>
        {
            // Every action gets its default directly, without the reserved or duplicate checks.
            // The window is then closed and reopened so every box shows the new keys.
            foreach (var item in HotkeyActions166) _hotkeys166[item.Id] = item.Default;
            ApplyHotkeyHints166();
            SaveMapToolSettings166();
            window.Close();
            OpenToolHotkeys166();
        };
        // Show rather than ShowDialog keeps the window modeless.
        window.Show();
    }

    // @165: the tools only open trigger actions that exist for the identified unit.
    private bool HasTriggerSpawnPrototype(int classId)
        => _currentUnitEntries.Any(unit => IsSpawnable(unit) && unit.Id == classId);

    // @166 triggers get their spawn and camera buttons from Tools.
    internal static bool IsTriggerCameraDuration(int duration) => duration >= 30 && duration <= 1000;

    /// <summary>
    /// With no delegate set, this reports false.
    /// </summary>
    private bool HasPendingTriggerDraft => _hasPendingTriggerRecoveryDraft?.Invoke() ?? false;
}
