/*
 * A partial of the main editor window that gathers small helpers for the map editor: snapshot
 * record types, the per-tribe starting-food row, overlay sizing, checks on the game folder,
 * listings of map names from archives, tolerant reads of bitmap metadata, and fillers and rules
 * for the event editor's combo boxes. The instance members read shared window state such as the
 * selected start tribe, the current map, the unit list and the hotkey dictionaries. Most event
 * handlers here do nothing themselves and pass the work to render, zoom or selection routines
 * defined elsewhere in the class.
 */
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using WPoint = System.Windows.Point;

namespace JurassicWar.Editor;
public partial class MainWindow
{
    /// <summary>
    /// Holds a copy of every map section as a byte array, plus the metadata and project text, so
    /// that a whole map state can be stored and restored as one value.
    /// </summary>
    private sealed record FullMapSnapshot(byte[] SI, byte[] GI, byte[] OB, byte[] OI, byte[] OM, byte[] BI, byte[] EV, byte[] BG, byte[] MO, string Metadata, string Project);
    private sealed partial record NamedCheckpoint(string Name, DateTime Created, FullMapSnapshot Snapshot);
    /// <summary>
    /// The start count includes only units whose Tribe and TribeO both equal t, whose HPa is
    /// positive, whose payload byte 87 has its low bit clear and whose payload byte 39 does not
    /// have 0x60 as its high nibble; payloads must therefore be at least 88 bytes. AuthoredName is
    /// null when there is no custom info or no rule for the slot.
    /// </summary>
    private FoodRow StartingFoodRow(int t) {
        FoodRow row = new FoodRow { Tribe = t, AuthoredName = _customMapInfo?.TribeRules?.FirstOrDefault(rule => rule.Slot == t)?.Name,
            Starts = _currentUnitEntries.Count(u => u.Tribe == t && u.TribeO == t && u.HPa > 0 && (u.Payload[87] & 1) == 0 && (u.Payload[39] & 0xF0) != 0x60) };
        row.Food = WorldRules.StartingFood(_currentMap, t, _customMapInfo?.TribeRules).ToString();
        return row;
    }
    /// <summary>
    /// A NaN viewport size, as reported before layout, becomes 0 and negative sizes are clamped, so
    /// the overlay never gets an invalid size; the grid is then invalidated so it redraws at the
    /// new size.
    /// </summary>
    private void LayoutViewOverlay166() {
        double width = double.IsNaN(MapScroll.ViewportWidth) ? 0 : Math.Max(0, MapScroll.ViewportWidth);
        double height = double.IsNaN(MapScroll.ViewportHeight) ? 0 : Math.Max(0, MapScroll.ViewportHeight);
        _overlayCanvas166.Width = width; _overlayCanvas166.Height = height; _gridLayer166.Width = width; _gridLayer166.Height = height; _gridLayer166.InvalidateVisual();
    }
    private bool IsNotMinimapWindow(Window child) => !ReferenceEquals(child, _minimapWindow);
    /// <summary>
    /// This check needs archives 01, 09 and 13. HasRequiredGameAssets instead needs the executable plus 01 and 09.
    /// </summary>
    internal static bool IsGameDataFolder(string? p) => p is not null && File.Exists(Path.Combine(p, "_PWAR01.TRC")) && File.Exists(Path.Combine(p, "_PWAR09.TRC")) && File.Exists(Path.Combine(p, "_PWAR13.TRC"));
    /// <summary>
    /// The index picks one of three archives, so only 0 to 2 are valid, and the game data directory
    /// must be set. Each label is a 1-based three-digit number plus the ASCII text of the map's
    /// first entry with trailing NULs and spaces trimmed, e.g. the second map with "VALLEY\0\0"
    /// gives "002 · VALLEY".
    /// </summary>
    private string[] SourceMapNames(int index) {
        string[] archives = ["_PWAR08.TRC", "_PWAR10.TRC", "_PWAR13.TRC"];
        var bytes = File.ReadAllBytes(Path.Combine(_gameDataDirectory!, archives[index]));
        var archive = new TrcArchive(bytes);
        return MapIndexFinder.FindMaps(archive).Select((map, i) => $"{i + 1:D3} · {Encoding.ASCII.GetString(archive.ReadEntryBytes(archive.Entries[map.StartIndex])).TrimEnd('\0', ' ')}").ToArray();
    }
    /// <summary>
    /// Null metadata or a missing query gives the fallback, as do the listed exceptions. The
    /// conversion uses the invariant culture, so numeric strings parse the same under any locale.
    /// </summary>
    internal static int MetadataInt(BitmapMetadata? m, string path, int fallback) { try { object? value = m?.GetQuery(path); return value is null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException or InvalidCastException or System.Runtime.InteropServices.COMException) { return fallback; } }
    /// <summary>
    /// Unlike MetadataInt, this also returns the fallback when the value overflows Int32 or isn't numeric.
    /// </summary>
    internal static int LenientMetadataInt(BitmapMetadata? m, string path, int fallback) { try { object? value = m?.GetQuery(path); return value is null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture); } catch (Exception ex) when (ex is NotSupportedException or ArgumentException or InvalidOperationException or InvalidCastException or OverflowException or FormatException or System.Runtime.InteropServices.COMException) { return fallback; } }
    internal static bool HasRequiredGameAssets(string? folder) => folder is not null && File.Exists(Path.Combine(folder, "PWAR.EXE")) && File.Exists(Path.Combine(folder, "_PWAR01.TRC")) && File.Exists(Path.Combine(folder, "_PWAR09.TRC"));
    /// <summary>
    /// Sums only the files directly inside the folder, not subfolders. A null or missing folder, or
    /// an IOException, gives 0.
    /// </summary>
    internal static long SettingsRootBytes(string? folder) { try { return Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles().Sum(f => f.Length) : 0; } catch (IOException) { return 0; } }
    /// <summary>
    /// Unchecking the scatter toggle keeps it from staying active together with the asset brush.
    /// The null check covers the time before that toggle exists.
    /// </summary>
    private void AssetBrushToggle_Checked(object a, RoutedEventArgs b) { if (_scatterToggle166?.IsChecked == true) _scatterToggle166.IsChecked = false; }
    /// <summary>
    /// The same exclusion applies to the eraser.
    /// </summary>
    private void EraserToggle_Checked(object a, RoutedEventArgs b) { if (_scatterToggle166?.IsChecked == true) _scatterToggle166.IsChecked = false; }
    /// <summary>
    /// If the window has no HwndSource yet, no hook is added.
    /// </summary>
    private void AddSessionEndHook(object a, EventArgs b) => (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(SessionEndHook);
    /// <summary>
    /// With no selection, SelectedIndex is -1, so this and the three predicates below then match
    /// only a tribe value of -1.
    /// </summary>
    private bool IsSelectedTribeCamera(CustomMapFile.CameraStart c) => c.Tribe == _startTribe.SelectedIndex;
    private bool IsSelectedTribeStart(TribeStart s) => s.Tribe == _startTribe.SelectedIndex;
    private bool IsSelectedTribeStartPosition(TribeStart s) => s.Tribe == _startTribe.SelectedIndex;
    private bool IsSelectedTribeCameraStart(CustomMapFile.CameraStart c) => c.Tribe == _startTribe.SelectedIndex;
    /// <summary>
    /// If either button is null, nothing is registered. A repeated id overwrites the earlier entry.
    /// The command clicks the mode button before the tool, and clicks each one only when it is
    /// unchecked, so pressing the hotkey again never toggles the tool off.
    /// </summary>
    private void RegisterHotkeyTool166(string id, ToggleButton mode, ToggleButton tool) {
        if (tool is null || mode is null) return;
        _hotkeyButtons166[id] = (tool, tool.ToolTip as string ?? "");
        _hotkeyCommands166[id] = () => { if (mode.IsChecked != true) ClickTool166(mode); if (tool.IsChecked != true) ClickTool166(tool); };
    }
    /// <summary>
    /// Gives labels for slots 0 to 7, with slot 8 added when wildlife is included.
    /// </summary>
    internal static string[] EventTribeLabels(bool wildlife) => Enumerable.Range(0, wildlife ? 9 : 8).Select(EventWorkflowModel.TribeName).ToArray();
    /// <summary>
    /// Collapsed frees the field's layout space. A UIElement stored in Tag is treated as the
    /// field's label and follows its visibility.
    /// </summary>
    internal static void SetFieldVisible(FrameworkElement field, bool visible) { field.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; if (field.Tag is UIElement label) label.Visibility = field.Visibility; }
    /// <summary>
    /// Returns 0 when nothing is selected or the item is not an entity choice; the next method
    /// likewise returns Guid.Empty.
    /// </summary>
    internal static int SelectedEntitySlot(ComboBox box) => (box.SelectedItem as EventEntityChoice)?.Slot ?? 0;
    internal static Guid SelectedReferenceId(ComboBox box) => (box.SelectedItem as EventReferenceChoice)?.Id ?? Guid.Empty;
    /// <summary>
    /// Covers ids from first to last inclusive. With skipCreatures, ids 14 to 25 are dropped unless
    /// one equals value, so the current value stays selectable. For example, 0 to 30 with value 20
    /// keeps 0 to 13, 20 and 26 to 30. An absent value selects the first choice, and an empty list
    /// selects null.
    /// </summary>
    internal static void FillUnitTypeChoices(ComboBox box, int first, int last, int value, string? zero = null, bool skipFour = false, bool skipCreatures = false) { var choices = Enumerable.Range(first, last - first + 1).Where(id => (!skipFour || id != 4) && (!skipCreatures || id < 14 || id > 25 || id == value)).Select(id => new EventEntityChoice(id, id == 0 ? zero ?? "All units" : $"{EventWorkflowModel.AssetName(id)} · {id:00}")).ToArray(); box.ItemsSource = choices; box.SelectedItem = choices.FirstOrDefault(c => c.Slot == value) ?? choices.FirstOrDefault(); }
    /// <summary>
    /// A variant of Guid.Empty counts as no custom unit.
    /// </summary>
    internal static CustomUnitChoice? SelectedCustomUnit(ComboBox box) { var choice = box.SelectedItem as CustomUnitChoice; return choice is null || choice.Variant == Guid.Empty ? null : choice; }
    /// <summary>
    /// Only unit-count and unit-level conditions get a filter, which allows templates up to 13;
    /// every other kind gets null.
    /// </summary>
    internal static Func<CustomUnitChoice, bool>? CustomUnitFilter(string kind) => kind is "UnitCount" or "UnitLevel" ? c => c.Template <= 13 : null;
    /// <summary>
    /// RemoveUnits and Order need a region only when they are regional; the other three listed
    /// actions always need one.
    /// </summary>
    internal static bool ActionUsesRegion(string actionKind, bool regional) => actionKind is "RevealFog" or "Ownership" or "ConvertUnits" || (actionKind is "RemoveUnits" or "Order" && regional);
    internal static bool EventNeedsRegion(string condition, IEnumerable<bool> actionRegions) => condition is "Area" or "Discovery" or "UnitInRegion" or "BuildingsInRegion" || actionRegions.Any(r => r);
    internal static int MaxEventActions() => CustomMapFile.ActionLimit(16);
    internal static int MaxEvents() => CustomMapFile.TriggerLimit(16);
    /// <summary>
    /// Returns empty text within the classic limit. Any `what` other than "actions" gets the events
    /// message, e.g. count 5, classic 4 and "actions" gives the actions note.
    /// </summary>
    internal static string NewerGameLimitNote(int count, int classic, string what) => count <= classic ? "" : what == "actions" ? "More than 4 actions need game 1.12.140 or newer (map format 11)." : "More than 32 events need game 1.12.140 or newer (map format 11).";
    /// <summary>
    /// Null arrays, unequal lengths or identical contents give 0. Otherwise fixed-size records are
    /// compared, and a trailing partial record is ignored, e.g. length 10 with size 4 compares
    /// bytes 0-3 and 4-7 only.
    /// </summary>
    internal static int CountDifferingRecords(byte[]? p, byte[]? q, int size) { if (p is null || q is null || p.Length != q.Length || p.AsSpan().SequenceEqual(q)) return 0; int n = 0; for (int i = 0; i + size <= p.Length; i += size) if (!p.AsSpan(i, size).SequenceEqual(q.AsSpan(i, size))) n++; return n; }
    private Task<bool> SaveCurrentMapAsync() => SaveCustomMapAsync(false);
    /// <summary>
    /// Returns null when the pack has no definition for the bit's template.
    /// </summary>
    private JurassicWar.Core.Maps.CustomAssetPack.Definition? SpellAnimationDefinition(int bit) => _packDefinitions.GetValueOrDefault(SpellAnimationCatalog.Template(bit));
    /// <summary>
    /// Anonymous types compare by value over all their properties, so two frames with equal fields
    /// and equal SHA-256 pixel hashes yield equal identities.
    /// </summary>
    internal static object FrameIdentity(JurassicWar.Core.Maps.CustomAssetPack.Frame f) => new { f.Slot, f.Ticks, f.Width, f.Height, f.X, f.Y, f.FlippedX, f.FlippedY, f.LinkMirrorX, f.LinkMirrorY, Hash = Convert.ToHexString(SHA256.HashData(f.Pixels)) };
    internal static void AddPageHint(StackPanel page, string text, bool authored = false) { var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14), Foreground = Brushes.LightGray }; Localization.EditorLocalization.SetPreserveText(hint, authored); page.Children.Add(hint); }
    /// <summary>
    /// Refits only in fit-to-window mode with a loaded bitmap, counting each tile as 32 pixels.
    /// </summary>
    private void FitZoom_SizeChanged(object a, SizeChangedEventArgs __) { if (_fitToWindow && MapImage?.Source is BitmapSource) UpdateAutoZoomToFit(_currentMapWidth * 32, _currentMapHeight * 32); }
    private void RenderViewport_ScrollChanged(object a, ScrollChangedEventArgs b) => QueueViewportRender();
    private void RenderViewport_SizeChanged(object a, SizeChangedEventArgs b) => QueueViewportRender();
    private void TileSelection_ScrollChanged(object a, ScrollChangedEventArgs b) => UpdateTileSelectionVisuals();
    /// <summary>
    /// Deferring to Loaded priority lets layout settle at the new DPI before the selection visuals
    /// are recomputed.
    /// </summary>
    private void TileSelection_DpiChanged(object a, DpiChangedEventArgs b) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(UpdateTileSelectionVisuals));
    private void HideSelectedTilePath() { _selectedTilePath.Data = null; _selectedTilePath.Fill = null; _selectedTilePath.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Gives the length of [a, b] that lies inside pixel [pixel, pixel+1]: a=2.25 and b=3.5 give
    /// 0.75 for pixel 2, 0.5 for pixel 3 and 0 for pixel 5.
    /// </summary>
    internal static double PixelCoverage(double a, double b, int pixel) => Math.Max(0, Math.Min(b, pixel + 1) - Math.Max(a, pixel));
}
