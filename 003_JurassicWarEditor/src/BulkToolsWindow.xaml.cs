/*
 * A dialog that gathers one bulk edit for the current selection and hands it to a callback
 * supplied by the caller. The constructor fills the boxes with defaults. Apply_Click checks the
 * input, builds a BulkEditRequest, calls the callback and shows either success or the error in the
 * status text.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace JurassicWar.Editor;

public partial class BulkToolsWindow
{
    private readonly Action<BulkEditRequest> _apply;

    internal BulkToolsWindow(string selectionDescription, int defaultX, int defaultY, Action<BulkEditRequest> apply)
    {
        InitializeComponent();
        _apply = apply;
        SelectionText.Text = selectionDescription;
        AnchorXBox.Text = defaultX.ToString();
        AnchorYBox.Text = defaultY.ToString();
        TribeBox.Items.Add("Keep current tribes");
        // Index 0 is the "keep" entry, so tribe n sits at index n+1.
        for (var tribe = 0; tribe <= 8; tribe++)
            TribeBox.Items.Add($"{tribe}: {GameNames.GetTribeLabel(tribe)}");
        TribeBox.SelectedIndex = 0;
        PresetBox.Items.Add("Keep current");
        foreach (var preset in MainWindow.EntityPresets) PresetBox.Items.Add(preset);
        PresetBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Handles both ComboBoxItem entries and plain strings added in code, and yields an empty
    /// string when nothing is selected.
    /// </summary>
    private static string SelectedText(ComboBox box) => box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? string.Empty : box.SelectedItem?.ToString() ?? string.Empty;

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(AnchorXBox.Text, out var anchorX) || !int.TryParse(AnchorYBox.Text, out var anchorY) || !int.TryParse(SpacingBox.Text, out var spacing) || spacing < 1)
        {
            StatusText.Text = "Anchor and spacing must be valid integers.";
            return;
        }

        // Index 0, or -1 with no selection, means leave tribes unchanged. For example, index 3
        // becomes tribe 2.
        int? newTribe = TribeBox.SelectedIndex <= 0 ? null : TribeBox.SelectedIndex - 1;
        try
        {
            _apply(new BulkEditRequest(SelectedText(FormationBox), anchorX, anchorY, spacing, newTribe, SelectedText(PresetBox)));
            StatusText.Text = "Finished. Changed objects can be restored with Undo.";
        }
        catch (Exception exception)
        {
            // A callback failure is reported here instead of propagating, so the dialog stays
            // open.
            StatusText.Text = exception.Message;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
