/*
 * Wires the editor shell and the shared stamp library. It restyles the document header and polls
 * workflow state on a half-second timer to enable header and selection commands. It opens the
 * create-content chooser and the asset studio, whose map callbacks check the map generation and
 * key captured when they were bound. It hit-tests unit artwork against its palette pixels and
 * picks representative sprite indexes through a per-definition cache. The stamp library JSON is
 * loaded lazily and kept with a baseline of what was last read, so saving can merge local
 * additions and removals into whatever the file holds at that moment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JurassicWar.Core.Formats;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;

namespace JurassicWar.Editor;

public partial class MainWindow
{
    /// <summary>
    /// Wraps the existing header Grid in a presentation grid with a backdrop and gradient overlay,
    /// then starts the polling timer and stops it when the window closes. The immediate refresh
    /// sets command state before the first 500 ms tick.
    /// </summary>
    void InitializeShellWorkflow()
    {
        if (DocumentHeader.Child is Grid header)
        {
            // The header is detached before it is re-parented, because a WPF element can have only
            // one logical parent and adding it to the new grid while it is still this Border's
            // child would throw.
            DocumentHeader.Child = null;
            DocumentHeader.Padding = new Thickness(0);
            Grid presentation = new()
            {
                Background = StudioArtwork.Backdrop(),
                ClipToBounds = true,
                Children =
                {
                    new Border
                    {
                        // The same dark colour goes from alpha 0xEF to 0x87 along angle 0, so it
                        // is most opaque on the left. Because it is added before the header, it is
                        // drawn beneath the header.
                        Background = new LinearGradientBrush(Color.FromArgb(0xEF,0x11,0x17,0x10),Color.FromArgb(0x87,0x11,0x17,0x10),0),
                        IsHitTestVisible=false,
                    },
                },
            };
            header.Margin = new Thickness(8,6,8,6);
            presentation.Children.Add(header);
            DocumentHeader.Child = presentation;
        }
        DispatcherTimer shellTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
        shellTimer.Tick += (_, _) => RefreshShellWorkflow();
        Closed += (_, _) => shellTimer.Stop();
        shellTimer.Start();
        RefreshShellWorkflow();
    }

    private void RefreshShellWorkflow()
    {
        // Campaign mode counts as no open map here. Check and Playtest stay enabled in a campaign,
        // but World Setup and the selection strip need a single open map.
        bool mapOpen = !CampaignActive && _currentMap is not null;
        HeaderWorldSetupButton.IsEnabled = mapOpen;
        HeaderCheckButton.IsEnabled = HeaderPlaytestButton.IsEnabled = mapOpen || CampaignActive;
        SelectionWorkflowStrip.Visibility = mapOpen ? Visibility.Visible : Visibility.Collapsed;
        CompactDockTabs.Visibility = mapOpen && _compactInterface ? Visibility.Visible : Visibility.Collapsed;
        if (FindName("InspectorDraftState") is TextBlock draft)
        {
            // Empty with no selected entry, otherwise says whether inspector edits are pending or
            // already stored.
            draft.Text = _selectedEntry is null ? "" : HasPendingInspectorDraft ? "Changes pending · Apply or Discard" : "Stored values · edits are undoable";
        }
        RefreshWorkflowContext();
        // The selection actions are hidden while tile editing or the start tool is active.
        SelectionActionsPanel.Visibility = !_editTiles && !_startTool ? Visibility.Visible : Visibility.Collapsed;
        // A selection is either the multi-target list or a single workflow target.
        bool hasSelection = mapOpen && (WorkflowTargets().Count > 0 || CurrentSingleWorkflowTarget() is not null);
        bool hasObjectSelection = mapOpen && GetSelectedEntityOffsets().Count > 0;
        foreach (Button command in SelectionActionsPanel.Children.OfType<Button>())
        {
            // Paste depends only on the copy buffers (a single copied object or the asset copy
            // buffer). Arrange, Tribe and Preset need selected entities. Every other button needs
            // any workflow target, and all of them need an open map.
            command.IsEnabled = command == SelectionPasteButton
                ? mapOpen && (_singleObjectCopy is not null || _assetCopyBuffer.Count > 0)
                : command == SelectionArrangeButton || command == SelectionTribeButton || command == SelectionPresetButton
                    ? hasObjectSelection
                    : hasSelection;
        }
    }

    /// <summary>
    /// false docks the library view and true docks the selection view.
    /// </summary>
    private void CompactLibrary_Click(object sender, RoutedEventArgs e) => SetWorkflowDock(false);
    private void CompactSelection_Click(object sender, RoutedEventArgs e) => SetWorkflowDock(true);

    /// <summary>
    /// Asks whether new content should be attached to the current map, then opens the asset studio
    /// without blocking. Because the handler is async void, exceptions are caught and shown in a
    /// message box instead of escaping to the dispatcher.
    /// </summary>
    private async void CreateContent_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stops silently when game assets cannot be ensured or the palette or unit sprites are
            // still missing.
            if (!await EnsureGameAssets(false) || _pal is null || _unitTrs is null) return;
            bool? attach = null;
            Window chooser = new()
            {
                Owner = this,
                Title = "Create content",
                Width = 590,
                Height = 370,
                MinWidth = 430,
                MinHeight = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            DockPanel chooserPresentation = new();
            Border chooserHeader = StudioArtwork.Header("Create Jurassic content", "Choose where the new pack will be used. You can keep editing and save a separate pack at any time.");
            DockPanel.SetDock(chooserHeader, Dock.Top);
            chooserPresentation.Children.Add(chooserHeader);
            StackPanel body = new() { Margin = new Thickness(20) };
            // Builds a clickable card. Its click stores the card's result in attach and closes the
            // chooser with a true DialogResult, so closing the window any other way leaves attach
            // null.
            Border CreateChoice(string title, bool result)
            {
                Border card = new()
                {
                    Padding = new Thickness(18),
                    Margin = new Thickness(0, 8, 0, 0),
                    Background = new SolidColorBrush(Color.FromRgb(0x22, 0x33, 0x24)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0x5C, 0x70, 0x52)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Cursor = Cursors.Hand,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(0xF1, 0xF6, 0xE8)) },
                        },
                    },
                };
                card.MouseLeftButtonUp += (_, _) => { attach = result; chooser.DialogResult = true; };
                return card;
            }
            body.Children.Add(CreateChoice("Create and place in " + (_customMapInfo?.Name ?? "the current map"), true));
            body.Children.Add(CreateChoice("Create a standalone asset pack", false));
            chooserPresentation.Children.Add(body);
            chooser.Content = chooserPresentation;
            // Only a card click passes this check, because both a cancelled dialog and a null
            // attach return here.
            if (chooser.ShowDialog() != true || attach is null) return;
            // The studio prefers the retail pack sprites over the unit sheet. It receives a
            // map-attachment callback only when the user chose to attach.
            AssetPackStudio studio = new(_pal, _retailPackSprites ?? _unitTrs, Path.Combine(_gameDataDirectory, "PWAR.EXE"), attach.Value ? AssetStudioMapAttachment() : null, false) { Owner = this };
            // Placement and tribe-magic hooks are bound only for the attach choice.
            if (attach.Value) BindAssetStudioPlacement(studio);
            if (Fix169Editor.StudioTiles) ConfigureAssetStudioTiles169(studio);
            studio.CreationGuidesRequested = () => CreationGuides_Click(this, new RoutedEventArgs());
            studio.Show();
            studio.Activate();
        }
        catch (Exception exc) { MessageBox.Show(this, exc.Message, "Create content"); }
    }

    /// <summary>
    /// Builds the playtest and export menu fresh on each click. Every item is enabled when a
    /// campaign is active or a map is open, and the label wording depends on a static text flag.
    /// </summary>
    private void PlaytestMenu_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new();
        bool available = CampaignActive || _currentMap is not null;
        void Add(string text, RoutedEventHandler handler, bool enabled)
        {
            MenuItem item = new() { Header = text, IsEnabled = enabled };
            item.Click += handler;
            menu.Items.Add(item);
        }
        Add((MapFix166.Texts ? "Playtest inside editor…" : "Play inside editor"), PlaytestDocument_Click, available);
        Add(MapFix166.Texts ? "Test in game" : "Install and open in game…", TestDocument_Click, available);
        menu.Items.Add(new Separator());
        Add(MapFix166.Texts ? "Install in game" : "Install to game…", InstallDocument_Click, available);
        Add("Export shareable ZIP…", ExportDocument_Click, available);
        // A UIElement sender anchors the menu through StudioMenuGuard. Otherwise the menu opens
        // with no placement target.
        if (sender is UIElement target) StudioMenuGuard.Open(menu, target, false);
        else
        {
            menu.PlacementTarget = null;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Returns null without a map, so the studio gets no attachment. The callback captures the
    /// document generation and map key now and throws if either differs later or a campaign became
    /// active. For example, if the callback is created at generation 5 and another map is then
    /// opened, the generation changes and the call throws instead of attaching the pack to the
    /// wrong map.
    /// </summary>
    private Action<string>? AssetStudioMapAttachment()
    {
        if (_currentMap is null) return null;
        long generation = _mapDocumentGeneration;
        string? mapKey = _currentMapKey;
        return path =>
        {
            if (generation != _mapDocumentGeneration || mapKey != _currentMapKey || CampaignActive)
                throw new InvalidOperationException("The original map is no longer active. The pack was saved. Open its intended map, then attach this saved pack there.");
            AttachAssetPack(path);
            MapPlaytestWindow? playtest = _playtestWindow;
            // Playtest artwork is reloaded only when a playtest window exists and is running.
            if (playtest is { Running: true }) playtest.ReloadArtAsync();
        };
    }

    /// <summary>
    /// Binds studio callbacks to the map that is open now, using the same generation, key and
    /// campaign check as the attachment callback. Tribe magic is configured only with a
    /// non-campaign map open, but placement requests are always subscribed and throw once the map
    /// is stale.
    /// </summary>
    private void BindAssetStudioPlacement(AssetPackStudio studio)
    {
        long generation = _mapDocumentGeneration;
        string? mapKey = _currentMapKey;
        if (_currentMap is not null && !CampaignActive)
        {
            studio.ConfigureTribeMagic("selected placement tribe", template =>
            {
                // A stale map yields no spells instead of an error, because this callback only
                // reads values.
                if (_currentMap is null || generation != _mapDocumentGeneration || mapKey != _currentMapKey || CampaignActive) return Array.Empty<WorldRules.Spell>();
                // Filter index n is tribe n - 1 (index 0 is every tribe), clamped to 0-7 so that
                // "All tribes" still names a tribe.
                int placementTribe = Math.Clamp(AssetTribeFilter.SelectedIndex - 1, 0, 7);
                return EffectiveSpells(template, placementTribe).ToArray();
            }, (template, id) =>
            {
                if (_currentMap is null || generation != _mapDocumentGeneration || mapKey != _currentMapKey || CampaignActive)
                    throw new InvalidOperationException("Return to the original map before editing this caster's tribe magic.");
                // Opens the world rules studio on the clamped tribe with the caster's template and
                // id.
                OpenWorldRulesStudio(true, (Math.Clamp(AssetTribeFilter.SelectedIndex - 1, 0, 7), template, id));
            });
        }
        studio.PlaceAssetRequested += id =>
        {
            if (_currentMap is null || generation != _mapDocumentGeneration || mapKey != _currentMapKey || CampaignActive)
                throw new InvalidOperationException("Return to the original map before placing this creation.");
            // The assets panel is rebuilt first so the catalog includes the creation the studio
            // just saved.
            BuildAssetsPanel(_currentMap);
            // Prefers the catalog entry whose tribe equals the filter index minus one, then falls
            // back to any entry with the same asset id.
            CatalogAsset? placeable =
                _catalog.FirstOrDefault(item => item.Key.AssetId == id && item.Key.Tribe == AssetTribeFilter.SelectedIndex - 1) ??
                _catalog.FirstOrDefault(item => item.Key.AssetId == id);
            if (placeable is null)
            {
                if (_packDefinitions.Values.FirstOrDefault(item => item.Id == id) is { } packDefinition)
                {
                    // Template ranges map to kinds: below 14 is a unit, 14-25 a critter, 26-39 a
                    // building and 40 and above a tree. Tree catalog ids are the template minus
                    // 39, so template 40 matches tree 1 while template 30 matches building 30.
                    // Tribe-less entries (tribe below 0) also match.
                    AssetKind kind = packDefinition.Template < 14 ? AssetKind.Unit :
                        packDefinition.Template < 26 ? AssetKind.Critter : packDefinition.Template < 40 ? AssetKind.Building : AssetKind.Tree;
                    placeable = _catalog.FirstOrDefault(item => item.Key.Kind == kind &&
                        item.Key.Id == (kind == AssetKind.Tree ? packDefinition.Template - 39 : packDefinition.Template) &&
                        (item.Key.Tribe < 0 || item.Key.Tribe == Math.Clamp(AssetTribeFilter.SelectedIndex - 1, 0, 7)));
                }
            }
            if (placeable is null)
                throw new InvalidOperationException("The saved creation has no placeable map object. Its artwork and sounds remain attached to the map.");
            // Clears the search, selects the catalog asset, then hides the studio and activates
            // the main window so the next map click places it.
            AssetSearch.Text = "";
            SelectCatalogAsset(placeable);
            studio.Hide();
            Activate();
            StudioStatus.Text = placeable.Name + " · saved and attached · click the map to place";
        };
    }

    /// <summary>
    /// Reports a hit when an artwork pixel with palette index above 1 lies within 4 pixels of the
    /// point. distanceSquared keeps the nearest scanned distance even when false is returned, and
    /// stays double.MaxValue if nothing was scanned. Argument and index errors count as a miss.
    /// </summary>
    private bool TryHitUnitArtwork(UnitEntry unit, double px, double py, out double distanceSquared)
    {
        distanceSquared = double.MaxValue;
        // Sprite ids run from 1 to the sprite table length, so template 1 uses table entry 0.
        if (!_useUnitSprites || _unitTrs is null || unit.Id < 1 || unit.Id > UnitSpriteIndex.Length) return false;
        try
        {
            bool explicitOriginal = IsExplicitOriginal(unit.Offset);
            int spriteIndex = RepresentativeSpriteIndex(unit.Id, unit.AssetId, explicitOriginal);
            if (spriteIndex < 0 || spriteIndex >= _unitTrs.Sprites.Count) return false;
            TrsSheet.Sprite sprite = AssetSprite(spriteIndex, unit.AssetId, explicitOriginal);
            // Map coordinates become sprite-local by subtracting the unit position and the sprite
            // origin.
            double localX = px - unit.Xpx - sprite.Ox;
            double localY = py - unit.Ypx - sprite.Oy;
            if (sprite.Width == 0 || sprite.Height == 0 || localX < -4 || localY < -4 || localX > sprite.Width + 4 || localY > sprite.Height + 4)
                return false;
            ReadOnlySpan<byte> indexes = AssetPixelSpan(spriteIndex, unit.AssetId, explicitOriginal);
            // Only a 9 by 9 window around the point is scanned, clamped to the sprite bounds.
            int firstColumn = Math.Max(0, (int)Math.Floor(localX) - 4), firstRow = Math.Max(0, (int)Math.Floor(localY) - 4);
            int lastColumn = Math.Min(sprite.Width - 1, (int)Math.Floor(localX) + 4), lastRow = Math.Min(sprite.Height - 1, (int)Math.Floor(localY) + 4);
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    // Palette indexes 0-1 are not part of the artwork's body
                    // and do not count as a hit.
                    if (indexes[row * sprite.Width + column] <= 1) continue;
                    // Distance from the point to the pixel square from column to column+1. For
                    // example, localX 10.5 against column 12 gives dx 1.5, and against column 10
                    // gives 0 because the point lies inside that pixel.
                    double dx = Math.Max(0, Math.Max(column - localX, localX - column - 1));
                    double dy = Math.Max(0, Math.Max(row - localY, localY - row - 1));
                    distanceSquared = Math.Min(distanceSquared, dx * dx + dy * dy);
                }
            }
            // The threshold compares squared distances, so 16 means 4 pixels.
            return distanceSquared <= 4.0 * 4.0;
        }
        catch (ArgumentException) { return false; }
        catch (IndexOutOfRangeException) { return false; }
    }

    /// <summary>
    /// Throws for templates with no frames. An explicit original always returns the built-in
    /// sprite. Otherwise the definition comes from the independent asset when a Guid is given, or
    /// from the pack definition for the template, and its result is cached per definition object
    /// when the cache exists.
    /// </summary>
    private int RepresentativeSpriteIndex(int template, Guid asset = default, bool explicitOriginal = false)
    {
        if (CustomAssetPack.FrameCount(template) == 0) throw new ArgumentOutOfRangeException(nameof(template));
        int original = template <= UnitSpriteIndex.Length ? UnitSpriteIndex[template - 1] : CustomAssetPack.SpriteIndex(template, 0);
        CustomAssetPack.Definition? definition = null;
        if (asset != Guid.Empty) _independentAssets.TryGetValue(asset, out definition);
        else if (!explicitOriginal) _packDefinitions.TryGetValue(template, out definition);
        if (explicitOriginal) return original;
        if (definition is not null && _representativeSprites is not null && _representativeSprites.TryGetValue(definition, out int cached)) return cached;
        int sprite = RepresentativeSpriteForDefinition(template, definition);
        if (definition is not null && _representativeSprites is not null) _representativeSprites[definition] = sprite;
        return sprite;
    }

    /// <summary>
    /// Prefers the representative frame whose slot maps onto the original sprite index, then the
    /// first representative frame. Without either, it uses the lowest preview slot below 128. If
    /// none of these exist it returns the original sprite.
    /// </summary>
    private static int RepresentativeSpriteForDefinition(int template, CustomAssetPack.Definition? definition)
    {
        int original = template <= UnitSpriteIndex.Length ? UnitSpriteIndex[template - 1] : CustomAssetPack.SpriteIndex(template, 0);
        if (definition is null) return original;
        CustomAssetPack.Frame[] frames = [.. definition.RepresentativeFrames];
        CustomAssetPack.Frame? unified = frames.FirstOrDefault(f => CustomAssetPack.SpriteIndex(template, f.Slot) == original) ??
            frames.FirstOrDefault();
        if (unified is null)
        {
            var fallback = definition.PreviewFrames.Where(f => f.Slot < 128)
                .OrderBy(f => f.Slot).FirstOrDefault();
            if (fallback is not null) return CustomAssetPack.SpriteIndex(template, fallback.Slot);
        }
        return unified is not null ? CustomAssetPack.SpriteIndex(template, unified.Slot) : original;
    }

    internal static string StampLibraryPath => Path.Combine(CrashSafety.SettingsFolder, "StampLibrary.json");
    internal static string StampMigrationsPath => Path.Combine(CrashSafety.SettingsFolder, "StampMigrations.json");
    /// <summary>
    /// Reloads when nothing is loaded, the last read failed, or the settings path changed, compared
    /// case-insensitively. On a read failure it keeps the existing list for the same path, or an
    /// empty one for a new path, and sets the unread flag so the next access retries. The property
    /// never returns null.
    /// </summary>
    List<MapStampDefinition> StampLibrary
    {
        get
        {
            string path = StampLibraryPath;
            if (_stampLibrary is null || _stampLibraryUnread || !string.Equals(_stampLibraryPath, path, StringComparison.OrdinalIgnoreCase))
            {
                try { ReloadStampLibrary(); }
                catch (StampLibraryUnavailableException exc)
                {
                    CrashSafety.WriteLog("Stamp library could not be read", exc);
                    if (_stampLibrary is null || !string.Equals(_stampLibraryPath, path, StringComparison.OrdinalIgnoreCase))
                    {
                        _stampLibrary = [];
                        _stampLibraryBaseline = [];
                        _stampLibraryPath = path;
                    }
                    _stampLibraryUnread = true;
                }
            }
            return _stampLibrary;
        }
    }

    private void ReloadStampLibrary()
    {
        string path = StampLibraryPath;
        List<MapStampDefinition> stamps = LoadStampLibrary(path);
        // For a different path the current list is dropped, so stamps from the old library are not
        // reused as live objects.
        if (!string.Equals(_stampLibraryPath, path, StringComparison.OrdinalIgnoreCase)) _stampLibrary = null;
        UseStampLibrary(stamps, path);
    }

    /// <summary>
    /// A missing file or a file that vanishes before the read gives an empty library, and JSON null
    /// gives an empty list. Stamps are checked through ProjectData validation. A damaged file is
    /// copied aside and read as empty, but if no copy can be kept it throws, so callers never
    /// replace the only copy.
    /// </summary>
    private static List<MapStampDefinition> LoadStampLibrary(string path)
    {
        if (!File.Exists(path)) return [];
        byte[] bytes;
        try { bytes = ReadSharedWithRetry(path); }
        catch (Exception exc) when (exc is FileNotFoundException or DirectoryNotFoundException) { return []; }
        try
        {
            ProjectData project = new()
            {
                MapStamps = JsonSerializer.Deserialize<List<MapStampDefinition>>(bytes) ?? [],
            };
            project.Validate();
            return project.MapStamps;
        }
        catch (Exception exc) when (exc is JsonException or InvalidDataException or NotSupportedException or ArgumentException)
        {
            string? copy = KeepDamagedCopy(path, bytes);
            if (copy is null)
            {
                CrashSafety.WriteLog("Stamp library is damaged and no copy of it could be kept, so it is not replaced", exc);
                throw new StampLibraryUnavailableException(path, exc);
            }
            CrashSafety.WriteLog("Stamp library could not be read; a copy was kept beside it: " + copy, exc);
            return [];
        }
    }

    private static byte[] ReadSharedWithRetry(string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // The file is opened with shared read, write and delete access, so it can be read
                // while another process holds it.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
            catch (Exception exc) when ((exc is IOException or UnauthorizedAccessException) && exc is not (FileNotFoundException or DirectoryNotFoundException))
            {
                // The read is tried 11 times, sleeping 100 milliseconds between tries. A
                // missing file or directory is not retried and propagates to the caller.
                if (attempt >= 10) throw new StampLibraryUnavailableException(path, exc);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>
    /// Returns an existing damaged copy whose length and bytes match, so repeated loads do not pile
    /// up copies. Otherwise it writes a new copy named with a local yyyyMMdd-HHmmss time, adding
    /// -2, -3 and so on while the name is taken. An IO or access failure returns null.
    /// </summary>
    static string? KeepDamagedCopy(string path, byte[] bytes)
    {
        try
        {
            string directory = Path.GetDirectoryName(path)!, name = Path.GetFileName(path);
            foreach (string existing in Directory.EnumerateFiles(directory, name + ".damaged-*"))
                if (new FileInfo(existing).Length == bytes.Length && File.ReadAllBytes(existing).AsSpan().SequenceEqual(bytes))
                    return existing;
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string copy = path + ".damaged-" + stamp;
            for (int i = 2; File.Exists(copy); i++) copy = path + ".damaged-" + stamp + "-" + i.ToString(CultureInfo.InvariantCulture);
            // CreateNew fails if a file with this name appears after the existence check, and that
            // failure ends in a null result.
            using var output = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(bytes);
            return copy;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The serialized JSON serves as the equality key for stamps in loading, merging and identity.
    /// </summary>
    static string StampJson(MapStampDefinition stamp) => JsonSerializer.Serialize(stamp);

    /// <summary>
    /// Refills the existing list instance so references to it see the new contents. Each in-memory
    /// stamp can be adopted once, so duplicates pair one to one. For example, memory [A,B] and disk
    /// [A,A,C] give [A live, A new, C] with baseline [A,A,C].
    /// </summary>
    private void UseStampLibrary(List<MapStampDefinition> stamps, string path)
    {
        List<MapStampDefinition> current = _stampLibrary ?? [];
        List<(string Json, MapStampDefinition Stamp)> inMemory = current.Select(s => (StampJson(s), s)).ToList();
        List<MapStampDefinition> adopted = new(stamps.Count);
        List<string> fresh = new(stamps.Count);
        foreach (MapStampDefinition stamp in stamps)
        {
            string json = StampJson(stamp);
            int index = inMemory.FindIndex(r => r.Json == json);
            if (index >= 0)
            {
                // The same stamp is already present in memory.  Reuse that
                // live object instead of allocating a disposable duplicate.
                adopted.Add(inMemory[index].Stamp);
                inMemory.RemoveAt(index);
            }
            else adopted.Add(stamp);
            fresh.Add(json);
        }
        current.Clear();
        current.AddRange(adopted);
        _stampLibrary = current;
        // The baseline is the JSON of what was read, and saving uses it to tell local additions
        // and removals apart.
        _stampLibraryBaseline = fresh;
        _stampLibraryPath = path;
        _stampLibraryUnread = false;
    }

    private void SaveStampLibraryOrThrow()
    {
        string path = StampLibraryPath;
        // The transaction object stays alive for the whole save and is disposed after it.
        using var transaction = new StampLibraryTransaction(path);
        SaveStampLibraryLocked(path);
    }

    /// <summary>
    /// Treats the baseline as a multiset. Each in-memory stamp uses up one baseline count or counts
    /// as an own addition, and any counts left over are removals. These are applied to a fresh read
    /// of the file, which keeps changes made there by others. For example, baseline {A,B}, memory
    /// [A,C] and disk [A,B,D] give [A,D,C]. An edited stamp counts as its old JSON removed plus its
    /// new JSON added.
    /// </summary>
    private void SaveStampLibraryLocked(string path)
    {
        List<MapStampDefinition> current = _stampLibrary is not null && string.Equals(_stampLibraryPath, path, StringComparison.OrdinalIgnoreCase)
            ? _stampLibrary : StampLibrary;
        Dictionary<string, int> baseline = _stampLibraryBaseline.GroupBy(j => j).ToDictionary(g => g.Key, g => g.Count());
        List<MapStampDefinition> own = [];
        foreach (MapStampDefinition stamp in current)
        {
            string json = StampJson(stamp);
            if (baseline.TryGetValue(json, out int count) && count > 0) baseline[json] = count - 1;
            else own.Add(stamp);
        }

        List<MapStampDefinition> fresh = LoadStampLibrary(path);
        List<string> freshJson = fresh.Select(StampJson).ToList();
        bool changed = own.Count > 0;
        foreach (var (json, count) in baseline)
        {
            for (int i = 0; i < count; i++)
            {
                int existing = freshJson.IndexOf(json);
                // A removed stamp that is already gone from disk is skipped.
                if (existing < 0) break;
                fresh.RemoveAt(existing);
                freshJson.RemoveAt(existing);
                changed = true;
            }
        }
        fresh.AddRange(own);
        // The file is written only when something was added or removed, and the merged result is
        // validated before the directory is created.
        if (changed)
        {
            new ProjectData { MapStamps = fresh }.Validate();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(fresh, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Adopting the merged list resets the baseline to what was just written.
        UseStampLibrary(fresh, path);
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the stamp JSON, 64 characters long, so identical stamps
    /// share an identity.
    /// </summary>
    static string StampIdentity(MapStampDefinition stamp) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(StampJson(stamp))));

    /// <summary>
    /// Does nothing for a project without stamps. IO and access failures are logged and swallowed,
    /// while other exceptions propagate to the caller.
    /// </summary>
    private void MigrateStampsToLibrary(ProjectData project)
    {
        if (project.MapStamps.Count == 0) return;
        try
        {
            using var transaction = new StampLibraryTransaction(StampLibraryPath);
            MigrateStampsToLibraryLocked(project);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            CrashSafety.WriteLog("Map stamps could not be moved to the studio Stamp library", exc);
        }
    }
}
