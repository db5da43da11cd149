/*
 * Dialog for editing a map's name, author, description, terrain set, camera start and each tribe's
 * starting food. The constructor fills the controls from a MapDetailsData and gives the grid its
 * own copies of the food rows, so the input's rows keep their original values. Apply calls
 * TryCollect, which checks the fields in turn and stops at the first problem, showing it in the
 * status line. When every check passes, it stores a copy of the input with the edited fields in
 * Result and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JurassicWar.Core.Maps;

namespace JurassicWar.Editor;

public sealed partial class MapDetailsWindow : Window
{
    readonly MapDetailsData _data;
    internal const uint MaximumStartingFood = ushort.MaxValue;
    public MapDetailsData Result { get; private set; }
    public MapDetailsWindow(MapDetailsData data, int section = 0) { InitializeComponent(); _data = data;
        // The tribe-start count includes only rows with at least one start.
        Summary.Text = $"{data.Width} × {data.Height} tiles · {data.Food.Count(f => f.Starts > 0)} playable tribe starts · standalone map";
        NameBox.Text = data.Name; AuthorBox.Text = data.Author; DescriptionBox.Text = data.Description;
        TerrainBox.ItemsSource = Enumerable.Range(1, 7).Select(n => $"Original terrain {n}").ToArray(); TerrainBox.SelectedIndex = data.Terrain;
        CameraX.Text = data.CameraX.ToString(); CameraY.Text = data.CameraY.ToString();
        // The rows are copied so that grid edits never reach _data.Food, which TryCollect reads to
        // find each tribe's original food value.
        FoodGrid.ItemsSource = data.Food.Select(f => new FoodRow { Tribe=f.Tribe, AuthoredName=f.AuthoredName, Starts=f.Starts, Food=f.Food }).ToArray();
        ApplyButton.Click += (_, _) => { if (TryCollect()) DialogResult = true; };
        // A section of 1 opens the second tab, and any other value opens the first.
        DetailsTabs.SelectedIndex = section == 1 ? 1 : 0; }
    // A food value above the game's range only blocks the dialog when it was changed: a custom tribe's
    // preserved value may exceed that range and is saved back unchanged.
    internal bool TryCollect()
    {
        // The pending cell edit and then the row edit must commit before ItemsSource holds the
        // typed values; if either commit fails, nothing is collected.
        if (!FoodGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !FoodGrid.CommitEdit(DataGridEditingUnit.Row, true)) { Status.Text = "Finish editing the food value first."; return false; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Status.Text = "Enter a map name."; return false; }
        var food = ((IEnumerable<FoodRow>)FoodGrid.ItemsSource).ToArray();
        // For example, with a limit of 65535, an unchanged preserved value of 70000 passes, but
        // changing it to 70001 fails, and so does any value above the limit for a tribe with no
        // original row.
        foreach (var row in food)
            if (!uint.TryParse(row.Food, out var value) || value > MaximumStartingFood &&
                (_data.Food.FirstOrDefault(f => f.Tribe == row.Tribe)?.Food is not { } original || !uint.TryParse(original, out var existing) || existing != value))
            { Status.Text = row.TribeDisplay + ": food must be a whole number from 0 to 65,535."; return false; }
        // The camera may start from 0 up to the size minus 15, so a width of 64 allows X 0–49, and
        // a map narrower than 15 allows only 0.
        if (!int.TryParse(CameraX.Text, out var cameraX) || cameraX < 0 || cameraX > Math.Max(0, _data.Width - 15) ||
            !int.TryParse(CameraY.Text, out var cameraY) || cameraY < 0 || cameraY > Math.Max(0, _data.Height - 15))
        { Status.Text = $"Camera start: X 0–{Math.Max(0, _data.Width - 15)}, Y 0–{Math.Max(0, _data.Height - 15)}."; return false; }
        if (TerrainBox.SelectedIndex < 0) { Status.Text = "Choose a terrain set."; return false; }
        // Width, Height and any other fields that were not edited come from _data unchanged, and
        // Food takes the edited row copies.
        Result = _data with { Name = NameBox.Text.Trim(), Author = AuthorBox.Text.Trim(), Description = DescriptionBox.Text.Trim(), Terrain = TerrainBox.SelectedIndex, CameraX = cameraX, CameraY = cameraY, Food = food };
        return true; }
}
