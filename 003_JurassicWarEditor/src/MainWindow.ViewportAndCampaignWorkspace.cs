/*
 * Keeps the editor's map view drawn and switches the main window between map editing and an
 * embedded campaign workspace. RenderViewport asks PrepareViewport for a tile-aligned region and
 * scale around the scrolled view, draws terrain into a Skia bitmap of that size, then runs the
 * overlay renders, ending with RenderTriggerBoxes. RenderTriggerBoxes places event-zone markers on
 * their own canvas and keeps them cached by a text signature. QueueViewportRender merges repeated
 * requests into one dispatcher pass. ShowCampaignWorkspace builds one CustomCampaignWindow on
 * first use and wires it back to this window's handlers, and the save, undo and redo commands go
 * to it while CampaignActive.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JurassicWar.Core.Graphics;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Localization;
using JurassicWar.Render;
using SkiaSharp;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace JurassicWar.Editor;
public partial class MainWindow : Window
{
    /// <summary>Draw map event zones, reusing cached marker controls and collapsing those outside a padded viewport.</summary>
    private void RenderTriggerBoxes()
    {
        if (TriggerBoxCanvas == null) return;
        ReadViewOverlayFlags();
        // With no map loaded this is null, so the empty-case branch below removes any old markers.
        var triggers = _currentMap != null ? _customMapInfo?.Triggers : null;

        // with the cache off, every event zone is rebuilt on each repaint.
        if (!ZoneCacheOn)
        {
            // Dropping the signature here means that turning the cache back on rebuilds the
            // markers instead of reusing controls that the per-repaint path has already cleared
            // off the canvas.
            _zoneMarkers.Clear();
            _zoneSignature = null;
            RenderTriggerBoxesEveryRepaint(triggers);
            return;
        }
        // unchecking the setting or visiting a map with no events discards stale marker controls immediately.
        if (triggers == null || triggers.Count == 0 || !_showEventZones)
        {
            // The canvas is only touched when there is something on it, so a repaint of a map with
            // no events does not churn its Children.
            if (_zoneMarkers.Count > 0 || TriggerBoxCanvas.Children.Count > 0)
            { TriggerBoxCanvas.Children.Clear(); _zoneMarkers.Clear(); }
            // Resetting the signature forces a rebuild the next time zones are shown, even when
            // the triggers did not change.
            _zoneSignature = null;
            ZoneVisible = 0;
            return;
        }

        // signature = map + every field that affects position, size or label
        var sb = new StringBuilder(triggers.Count * 24).Append(_currentMapKey).Append('|');

        // For example, a trigger at X=3, Y=4, 2×1 tiles, named Gate adds "3,4,2,1,Gate\x1". The
        // \x1 separator keeps a name from running into the next trigger's numbers. Trigger order
        // is part of the signature, so reordering also causes a rebuild.
        foreach (var t in triggers)
            sb.Append(t.X).Append(',').Append(t.Y).Append(',')
              .Append(t.Width).Append(',').Append(t.Height).Append(',')
              .Append(t.Name).Append('\x1');
        var sig = sb.ToString();
        // Any change to the map key or to a trigger's field rebuilds every marker. ZoneRebuilds
        // counts these rebuilds.
        if (sig != _zoneSignature)
        {
            TriggerBoxCanvas.Children.Clear();
            _zoneMarkers.Clear();
            ZoneRebuilds++;
            foreach (var t in triggers)
            {
                var rect = new Rectangle { Stroke = Brushes.Gold, StrokeThickness = 2, Fill = ZoneFill };
                var label = new TextBlock { Text = t.Name, Foreground = Brushes.White, Background = Brushes.DarkSlateGray, Padding = new Thickness(3, 1, 3, 1), FontSize = 11 };
                TriggerBoxCanvas.Children.Add(rect);
                TriggerBoxCanvas.Children.Add(label);
                // Bounds are kept in map pixels, at 32 per tile. The Gate trigger becomes Rect(96,
                // 128, 64, 32).
                _zoneMarkers.Add((new Rect(t.X * 32d, t.Y * 32d, t.Width * 32d, t.Height * 32d), rect, label));
            }
            _zoneSignature = sig;
            // NaN never equals any double, so the scale test below is true and the new controls
            // get placed.
            _zoneScale = double.NaN; // force placement below
        }

        // small tile/viewport move: same controls, new placement only
        var origin = MapImage.TranslatePoint(new Point(0, 0), TriggerBoxCanvas);
        // One map pixel in canvas units; the canvas sits in the zoomed layer grid with the map.
        var s = MapImage.TranslatePoint(new Point(1, 0), TriggerBoxCanvas).X - origin.X;
        // Markers are only moved when the map-to-canvas scale or origin changed. For example, with
        // s=2 and origin (10,0), the Gate box goes to (202,256) at 128×64. Math.Max keeps a
        // zero-size trigger at least one unit wide. Labels are moved to the box's corner but are
        // not resized.
        if (s != _zoneScale || origin != _zoneOrigin)
        {
            foreach (var (b, r, lab) in _zoneMarkers)
            {
                var x = origin.X + b.X * s;
                var y = origin.Y + b.Y * s;
                r.Width = Math.Max(1, b.Width * s);
                r.Height = Math.Max(1, b.Height * s);
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y);
                Canvas.SetLeft(lab, x); Canvas.SetTop(lab, y);
            }
            _zoneScale = s; _zoneOrigin = origin;
        }

        // The view size is floored at 640×480, so a scroll viewer that reports a smaller or zero
        // viewport still treats a usable area as visible.
        var vx = MapScroll.HorizontalOffset;
        var vy = MapScroll.VerticalOffset;
        var vw = Math.Max(MapScroll.ViewportWidth, 640);
        var vh = Math.Max(MapScroll.ViewportHeight, 480);
        // pad generously so a box that only partially enters the view appears
        // without a pop-in flash while scrolling.
        var rectView = new Rect(vx - vw - origin.X, vy - vh - origin.Y,
                                              vw * 3, vh * 3);
        // The tested area is 3×3 viewports centred on the view. For example, offset (1000,500),
        // viewport 800×600 and origin (0,0) give a rect at (200,-100) of size 2400×1800.
        var vis = 0;
        foreach (var (b, r, lab) in _zoneMarkers)
        {
            // The view is in zoomed scroll pixels, so the bounds are zoomed by MapScale to match.
            var sr = new Rect(b.X * MapScale.ScaleX, b.Y * MapScale.ScaleY,
                                            Math.Max(1, b.Width * MapScale.ScaleX), Math.Max(1, b.Height * MapScale.ScaleY));
            var v = sr.IntersectsWith(rectView) ? Visibility.Visible : Visibility.Collapsed;
            if (v == Visibility.Visible) vis++;
            // Visibility is only written when it changes, and the label always follows its
            // rectangle.
            if (r.Visibility != v) { r.Visibility = v; lab.Visibility = v; }
        }
        // The count covers markers in the padded area, not only those strictly on screen.
        ZoneVisible = vis;
    }

    /// <summary>Original behavior: every enabled event-zone control is rebuilt each renderer update.</summary>
    private void RenderTriggerBoxesEveryRepaint(List<CustomMapFile.TriggerBox>? triggers)
    {
        // Children are cleared before the visibility check, so turning the setting off also
        // removes markers drawn earlier.
        TriggerBoxCanvas.Children.Clear();
        if (triggers == null || !_showEventZones) return;
        foreach (CustomMapFile.TriggerBox trigger in triggers)
        {
            // draw in Canvas coordinates, not by parenting inside the zoomed map controls.
            var start = MapImage.TranslatePoint(new Point(trigger.X * 32D, trigger.Y * 32D), TriggerBoxCanvas);
            var finish = MapImage.TranslatePoint(new Point((trigger.X + trigger.Width) * 32D, (trigger.Y + trigger.Height) * 32D), TriggerBoxCanvas);
            // A new fill brush is made for every box on every repaint, unlike the cached path's
            // shared ZoneFill.
            Rectangle rectangle = new()
            {
                Width = Math.Max(1, Math.Abs(finish.X - start.X)), Height = Math.Max(1, Math.Abs(finish.Y - start.Y)),
                Stroke = Brushes.Gold, StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(26, 255, 190, 48))
            };
            Canvas.SetLeft(rectangle, Math.Min(start.X, finish.X)); Canvas.SetTop(rectangle, Math.Min(start.Y, finish.Y));
            TriggerBoxCanvas.Children.Add(rectangle);

            TextBlock label = new()
            {
                Text = trigger.Name, Foreground = Brushes.White, Background = Brushes.DarkSlateGray,
                Padding = new Thickness(3, 1, 3, 1), FontSize = 11
            };
            Canvas.SetLeft(label, Math.Min(start.X, finish.X)); Canvas.SetTop(label, Math.Min(start.Y, finish.Y));
            TriggerBoxCanvas.Children.Add(label);
        }
    }

    private void ShowEventZones_Click(object sender, RoutedEventArgs e)
    {
        ReadViewOverlayFlags();
        // The menu's check state becomes the setting, is saved as "showEventZones", and the zones
        // are redrawn at once without waiting for a viewport render.
        _showEventZones = ShowEventZonesMenu.IsChecked;
        SaveStudioFlag("showEventZones", _showEventZones);
        RenderTriggerBoxes();
    }

    /// <summary>
    /// For a Custom document the stored section is cloned, so callers can change the returned bytes
    /// without altering the document. Otherwise the entry index is start + section in the maps
    /// archive.
    /// </summary>
    private byte[] ReadDocumentSection(int start, int section)
    {
        // custom documents hold their own copy of each section; everything else reads the maps archive.
        if (_documentSections != null && _mapSourceLabel == "Custom") return (byte[])_documentSections[section].Clone();
        return _mapsArc.ReadEntryBytes(_mapsArc.Entries[start + section]);
    }
    private void QueueViewportRender()
    {
        // The flag merges any number of calls made before the dispatcher runs into one render at
        // Render priority. It is cleared before rendering, so a request made during the render
        // queues a new one. The map is checked again because it may have been closed in the
        // meantime.
        if (_viewportQueued || _currentMap == null) return;
        _viewportQueued = true;
        Dispatcher.BeginInvoke(() => { _viewportQueued = false; if (_currentMap != null) RenderViewport(); }, DispatcherPriority.Render);
    }
    private void PrepareViewport()
    {
        // Zoom is floored at 0.05 so the divisions below never divide by zero.
        double zoom = Math.Max(0.05, _zoom);
        double maximumX = _currentMapWidth * 32, maximumY = _currentMapHeight * 32;
        // The region starts two tiles (64 px) before the scrolled view, snapped down to a tile.
        // For example, zoom 2, HorizontalOffset 1000 and width 800 give 500−64=436, floor(13.6)·32
        // = x 416. The width is 400+160=560, rounded up to 576, so right = min(map width, 992).
        double x = Math.Max(0, Math.Floor(((MapScroll.HorizontalOffset / zoom) - 64) / 32) * 32);
        double y = Math.Max(0, Math.Floor(((MapScroll.VerticalOffset / zoom) - 64) / 32) * 32);
        double right = Math.Min(maximumX, x + (Math.Ceiling(((Math.Max(640, MapScroll.ViewportWidth) / zoom) + 160) / 32) * 32));
        double bottom = Math.Min(maximumY, y + (Math.Ceiling(((Math.Max(480, MapScroll.ViewportHeight) / zoom) + 160) / 32) * 32));
        // clamp to the last whole tile, because a Skia surface must have a non-zero pixel size.
        x = Math.Min(x, Math.Max(0, maximumX - 32)); y = Math.Min(y, Math.Max(0, maximumY - 32));
        // Width and height are at least one tile.
        _renderRegion = new Rect(x, y, Math.Max(32, right - x), Math.Max(32, bottom - y));
        _renderScale = ViewportScale(zoom, _renderRegion.Width, _renderRegion.Height);
        TimePreviewTint.Width = maximumX; TimePreviewTint.Height = maximumY;
        // Each image is sized to the whole map so the scroll extent covers it, while WorldRegion
        // tells it which part its bitmap holds.
        foreach (RegionImage image in new[] { MapImage, MapOverlayImage, MapUnitsImage, MapDiagnosticsImage }) { image.Width = maximumX; image.Height = maximumY; image.WorldRegion = _renderRegion; image.InvalidateVisual(); }
    }
    /// <summary>
    /// The bitmap's pixel size is the region times the render scale, rounded up. A 576-wide region
    /// at scale 0.5 gives 288 pixels.
    /// </summary>
    private SKBitmap NewViewportBitmap() => new((int)Math.Ceiling(_renderRegion.Width * _renderScale), (int)Math.Ceiling(_renderRegion.Height * _renderScale), SKColorType.Bgra8888, SKAlphaType.Premul);
    /// <summary>
    /// Scale is applied after translate in effect, so a world point (x,y) lands at ((x−X)·scale,
    /// (y−Y)·scale) and callers can draw in world coordinates.
    /// </summary>
    private void TransformViewport(SKCanvas canvas) { canvas.Scale((float)_renderScale); canvas.Translate(-(float)_renderRegion.X, -(float)_renderRegion.Y); }
    private void RenderViewport()
    {
        // Nothing is drawn until a map, palette and tiles are all loaded.
        if (_currentMap == null || _pal == null || _tiles == null) return;
        PrepareViewport();
        using SKBitmap terrain = NewViewportBitmap();
        using (SKCanvas canvas = new(terrain))
        {
            canvas.Clear(SKColors.Black); TransformViewport(canvas);
            DrawTerrain(canvas, _currentMap, new SKRect((float)_renderRegion.Left, (float)_renderRegion.Top, (float)_renderRegion.Right, (float)_renderRegion.Bottom));
        }
        // The canvas is disposed before CliffQuilt works on the bitmap itself.
        CliffQuilt(terrain, _currentMap, _renderRegion, _renderScale);
        SetMapBaseImage(terrain);
        // The overlays run after PrepareViewport has set this pass's region and scale. Trigger
        // boxes come last.
        RenderTileOverlayOnly(); RenderUnitsOverlayOnly(); RenderAdvancedDiagnosticsOverlay(); RenderTriggerBoxes();
    }

    /// <summary>
    /// Evaluates to false before the workspace content is first created.
    /// </summary>
    private bool CampaignActive => CampaignWorkspace?.Visibility == Visibility.Visible;
    /// <summary>
    /// The campaign recovery file sits beside the map recovery file, with only the extension
    /// changed.
    /// </summary>
    private string CampaignRecoveryPath => Path.ChangeExtension(_recoveryPath, ".jwcampaign-recovery");
    private static string RecentPath => Path.Combine(Path.GetDirectoryName(SettingsPath)!, "recent.json");
    private void MapWorkspace_Click(object sender, RoutedEventArgs e)
    { CampaignWorkspace.Visibility = Visibility.Collapsed; MapWorkspace.Visibility = Visibility.Visible; MapEditingToolbar.Visibility = Visibility.Visible; CapacityStatusText.Visibility = Visibility.Visible; SaveAsMenuItem.Header = "Save map as…"; UpdateDocumentStatus(); }
    private CustomCampaignWindow ShowCampaignWorkspace()
    {
        // The workspace is built once and reused. Later calls only switch panels, retitle and
        // refresh its dependency.
        if (_campaignWorkspace == null)
        {
            // The callbacks send campaign actions to this window's own handlers. A save clears
            // campaign recovery, records the recent document and starts file history on a
            // background task without waiting for it. Status changes only retitle the window while
            // the campaign is visible.
            _campaignWorkspace = new CustomCampaignWindow { Embedded = true,
                OpenWorkingMap = OpenWorkingMap, Thumbnail = CampaignThumbnail,
                BackgroundThumbnailFactory = CampaignThumbnailFactory,
                GuideRequested = () => CampaignGuide_Click(this, new RoutedEventArgs()),
                GuideMapRequested = OpenGuideWorkingMap, GuideNewMapRequested = () => NewCustomMap_Click(this, new RoutedEventArgs()),
                DocumentSaved = path => { ClearCampaignRecovery(); AddRecentDocument(path); _ = Task.Run(() => StudioFileHistory.Keep(path)); }, InstallRequested = () => InstallDocument_Click(this, new RoutedEventArgs()),
                TestRequested = () => PlaytestDocument_Click(this, new RoutedEventArgs()), ExportRequested = () => ExportDocument_Click(this, new RoutedEventArgs()),
                StatusChanged = (name, dirty) => { if (CampaignActive) { JurassicWar.Editor.Localization.EditorLocalization.SetPreserveText(DocumentTitle, true); DocumentTitle.Text = name + (dirty ? " · Unsaved" : ""); Title = name + (dirty ? " *" : "") + " — Jurassic War Campaign Studio"; StudioStatus.Text = _campaignWorkspace?.SaveStateText ?? "New campaign · Not saved"; } }
            };
            // Mission sounds open in their own studio. Open begins as a detached copy;
            // with an attach action, the same window edits and replaces the mission's sounds.
            _campaignWorkspace.OpenSoundStudio = async (path, attach) => {
                try {
                    // Returns quietly when the game assets cannot be ensured or the palette or
                    // sprites are missing. Any exception is shown in an error box instead of
                    // escaping the async lambda.
                    if (!await EnsureGameAssets(false) || _pal == null || _unitTrs == null) return;
                    var studio = await CreateMissionSoundStudioAsync(path, attach);
                    if (studio == null) return; studio.ShowDialog();
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message,
                        JurassicWar.Editor.Localization.EditorLocalization.Translate("Campaign sounds"), MessageBoxButton.OK, MessageBoxImage.Error);
                } };
            _campaignWorkspace.OpenSoundStudioAsync = async (path, attach) => {
                try {
                    if (!await EnsureGameAssets(false) || _pal == null || _unitTrs == null) return;
                    // The attach action is passed as the async argument, so the studio's UseAsync,
                    // not a synchronous handoff, updates the mission.
                    var studio = await CreateMissionSoundStudioWithAsyncAttachment(path, null, attach);
                    if (studio == null) return; studio.ShowDialog();
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, "Campaign sounds");
                } }; CampaignWorkspace.Content = _campaignWorkspace; }
        // The welcome panel shares the workspace's grid cell and shows through its open areas;
        // MapWorkspace_Click shows it again when no map is open.
        CampaignWorkspace.Visibility = Visibility.Visible; MapWorkspace.Visibility = Visibility.Collapsed; WelcomePanel.Visibility = Visibility.Collapsed;
        MapEditingToolbar.Visibility = Visibility.Collapsed;
        JurassicWar.Editor.Localization.EditorLocalization.SetPreserveText(DocumentTitle, false);
        DocumentTitle.Text = "Campaign Studio";
        DocumentSubtitle.Text = "Ordered missions · standalone map dependencies · original game rules";
        // Save stays enabled in campaign mode whatever the workspace state.
        SaveMapButton.IsEnabled = true; SaveMapButton.Content = "Save campaign"; SaveAsMenuItem.Header = "Save campaign as…"; CapacityStatusText.Visibility = Visibility.Collapsed; _campaignWorkspace.RefreshDependency(); return _campaignWorkspace;
    }
    /// <summary>Open mission sounds in the sound pack studio, and optionally bind the saved pack back to that mission.</summary>
    internal Task<AssetPackStudio?> CreateMissionSoundStudioAsync(string? path, Action<string>? attach)
        => CreateMissionSoundStudioWithAsyncAttachment(path, attach, null);
    internal async Task<AssetPackStudio?> CreateMissionSoundStudioWithAsyncAttachment(string? path, Action<string>? attach, Func<string, Task<bool>>? attachAsync)
    {
        if (_pal == null || _unitTrs == null || _gameDataDirectory == null) return null;
        // openFailure is captured by reference. It is set further down if the mission's pack fails
        // to open, and read only when the user later uses a pack. Declining the warning throws,
        // and the exception's message tells the user the new pack was saved but not used.
        string? openFailure = null; Action<string>? handoff = attach == null ? null : chosen => {
            if (openFailure != null && MessageBox.Show(this, "The mission's current sound pack could not be opened:\n\n" + openFailure + "\n\nUse this pack anyway? The mission's sounds are replaced by only the sounds in this pack.", "Replace mission sounds?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                throw new InvalidDataException("The mission keeps its current sound pack. Your new pack was saved but is not used.");
            attach(chosen); };
        // Pack sprites come from _retailPackSprites when loaded, otherwise from _unitTrs.
        AssetPackStudio studio = new(_pal, _retailPackSprites ?? _unitTrs, Path.Combine(_gameDataDirectory, "PWAR.EXE"), handoff, attachedToMission: true) { Owner = this };
        // Unlike the synchronous handoff, the async path reports a declined replacement by
        // returning false instead of throwing.
        if (attachAsync != null) studio.UseAsync = async chosen => {
            if (openFailure != null && MessageBox.Show(studio, "The mission's current sound pack could not be opened:\n\n" + openFailure + "\n\nReplace its sounds with this newly saved pack?", "Replace mission sounds?", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return false;
            return await attachAsync(chosen); };
        // A mission can point at a deleted or unsaved pack. Open an empty studio
        // instead of refusing: the author can choose an existing pack or save a new
        // one and let the handoff update the mission.
        if (path != null)
        {
            // On failure the studio stays open and empty, and its status text becomes the reason
            // shown in the replacement warning.
            if (await studio.OpenPathAsync(path)) studio.EditAsCopy(); else openFailure = studio.StatusText;
        }
        return studio;
    }
    private void OpenCampaign_Click(object sender, RoutedEventArgs e) => ShowCampaignWorkspace().Open();
    private void NewCampaign_Click(object sender, RoutedEventArgs e) => ShowCampaignWorkspace().New();
    private void SaveCampaign_Click(object sender, RoutedEventArgs e) => _ = ShowCampaignWorkspace().SaveAsync(false);
    /// <summary>
    /// Switches to the campaign workspace before the shared install handler runs.
    /// </summary>
    private void InstallCampaign_Click(object sender, RoutedEventArgs e) { ShowCampaignWorkspace(); InstallDocument_Click(sender, e); }
    /// <summary>
    /// Each workspace command is routed to the campaign when it is the visible workspace, and to
    /// the map otherwise.
    /// </summary>
    private async void SaveWorkspace_Click(object sender, RoutedEventArgs e) { if (CampaignActive) await _campaignWorkspace.SaveAsync(false); else await SaveCustomMapAsync(false); }
    private async void SaveWorkspaceAs_Click(object sender, RoutedEventArgs e) { if (CampaignActive) await _campaignWorkspace.SaveAsync(true); else await SaveCustomMapAsync(true); }
    private void UndoWorkspace_Click(object sender, RoutedEventArgs e) { if (CampaignActive) _campaignWorkspace.Undo(); else Undo_Click(sender, e); }
    private void RedoWorkspace_Click(object sender, RoutedEventArgs e) { if (CampaignActive) _campaignWorkspace.Redo(); else Redo_Click(sender, e); }
    private void ToggleAssets_Click(object sender, RoutedEventArgs e) { _assetsWanted = ((MenuItem)sender).IsChecked; _focusMap = false; UpdateMapDockLayout(); }
    private void ToggleInspector_Click(object sender, RoutedEventArgs e) => SetInspectorVisible(((MenuItem)sender).IsChecked);
    private void PlayableStarts_Click(object sender, RoutedEventArgs e)
    { if (_currentMap != null) MessageBox.Show(this, JurassicWar.Core.Maps.MapPlayability.Describe(_currentMap), "Playable starting conditions"); }
    private async void OpenWorkingMap(string path)
    {
        // Does nothing while the studio is busy or when the user declines to replace the open
        // document. The view only switches to the map workspace when the open succeeded.
        if (_studioBusy || !await ConfirmDocumentReplacementAsync()) return;
        try { if (await EnsureGameAssets(false)) { if (await OpenCustomDocumentAsync(path, path, false)) MapWorkspace_Click(this, new RoutedEventArgs()); } }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open mission map"); }
    }
    private ImageSource? CampaignThumbnail(CustomMapFile map)
    {
        // Returns null until the palette and tiles archive are loaded.
        if (_pal == null || _tilesArc == null) return null;
        return RenderCampaignThumbnail(map, _pal, GetCachedTerrain(map.ToMap().TilesetId));
    }
    private Func<ImageSource?> CampaignThumbnailFactory(CustomMapFile map)
    {
        // The palette and terrain are read now, so the returned function renders later without
        // reading window fields. It yields null if either was missing.
        PwarPalette? palette = _pal; byte[]? terrain = _tilesArc == null ? null : GetCachedTerrain(map.ToMap().TilesetId);
        return () => palette != null && terrain != null ? RenderCampaignThumbnail(map, palette, terrain) : null;
    }
    private static ImageSource RenderCampaignThumbnail(CustomMapFile map, PwarPalette palette, byte[] terrain)
    {
        PwarMap stored = map.ToMap();
        using MapRenderer renderer = new(palette, null, terrain); using SKBitmap bitmap = new(560, 320, false);
        using SKCanvas canvas = new(bitmap); canvas.Clear(new(16, 25, 22));
        // Fits the map inside 560×320. For example, a 64×40 tile map is 2048×1280 px, so scale =
        // min(0.273, 0.25) = 0.25. It draws at 512×320 and is shifted by (24,0) to centre it.
        float scale = Math.Min(560f / (stored.Width * 32), 320f / (stored.Height * 32));
        canvas.Translate((560f - stored.Width * 32 * scale) / 2, (320f - stored.Height * 32 * scale) / 2);
        canvas.Scale(scale); renderer.DrawRegion(canvas, stored, new(0, 0, stored.Width * 32, stored.Height * 32));
        using SKPaint fill = new() { IsAntialias = true }; using SKPaint ring = new() { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 2f / scale };
        using SKPaint text = new() { IsAntialias = true, Color = SKColors.White, TextSize = 13f / scale, TextAlign = SKTextAlign.Center, Typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold) };
        var colours = WorldMinimap.TribeColours(palette, map.Info.TribeRules).Select(c => new SKColor(c)).ToArray();
        foreach (var start in JurassicWar.Core.Maps.MapStartLocations.Read(stored))
        {
            // Starts sit at tile centres (+16 px). Sizes are divided by scale, so markers keep an
            // 11-pixel radius in the thumbnail. Labels are the tribe index plus one, and the
            // colour is picked by tribe index.
            float x = start.Player.X * 32 + 16, y = start.Player.Y * 32 + 16;
            fill.Color = colours[start.Tribe]; canvas.DrawCircle(x, y, 11 / scale, fill); canvas.DrawCircle(x, y, 11 / scale, ring);
            canvas.DrawText((start.Tribe + 1).ToString(), x, y + 4 / scale, text);
        }
        return BitmapFromSkBitmap(bitmap);
    }

    private void InitializeWorkspaceServices()
    {
        // Recent documents are read before the list is refreshed and startup recovery is offered.
        ReadRecentDocuments();
        InitializeCreationGuideServices();
        RefreshRecentDocuments(); UpdateCompatibilityStatus(); InitializeStartupRecoveryOffer();
        InitializeRobustness166();
        // Each activation rechecks whether recent files still exist, but only while the welcome
        // panel shows and the studio is idle.
        Activated += (_, _) => { if (WelcomePanel.Visibility == Visibility.Visible && !_studioBusy) CheckRecentAvailability(true); };
        if (Environment.GetCommandLineArgs().Contains("--campaign-guide")) Loaded += (_, _) => CampaignGuide_Click(this, new RoutedEventArgs());
    }
    private void AddRecentDocument(string path)
    {
        // Paths are normalised to full paths and de-duplicated without regard to case. The newest
        // entry moves to the front and is marked available now.
        path = Path.GetFullPath(path); _recentDocuments.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        _recentDocuments.Insert(0, path); _recentAvailability[path] = (true, DateTime.UtcNow);
        // Keeps at most 12 entries in memory. The saved list gets the same move-to-front edit.
        if (_recentDocuments.Count > 12) _recentDocuments.RemoveRange(12, _recentDocuments.Count - 12);
        SaveRecentDocuments(list => { list.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase)); list.Insert(0, path); });
        RefreshRecentDocuments();
    }
    private async void OpenRecent(string path)
    {
        if (_studioBusy) return;
        // Any path not ending in ".jwcampaign" is opened as a working map.
        if (!path.EndsWith(".jwcampaign", StringComparison.OrdinalIgnoreCase))
        { OpenWorkingMap(path); return; }
        try
        { if (await EnsureGameAssets(false)) ShowCampaignWorkspace().OpenPath(path); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open recent campaign"); }
    }
}
