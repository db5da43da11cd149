/*
 * Adds editor behaviours to the main window, each switched on by a MapFix166 flag and each falling
 * back to the older path when its flag is off. The stored workflow selection is checked against
 * the live map, and expensive values are cached: the document fingerprint and the CRC of each HD
 * tile. The raw terrain brush gets sizes and material variants, and there are keyboard shortcuts,
 * select-all and a view jump after undo/redo. Playtest choices are kept per map in a JSON file, a
 * selected unit can be moved by dragging, and layer rendering is limited to a padded window with
 * reused bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using JurassicWar.Core;
using JurassicWar.Core.Maps;
using JurassicWar.Render;
using SkiaSharp;
using Path = System.Windows.Shapes.Path;

namespace JurassicWar.Editor;
public partial class MainWindow : Window
	{
		/// <summary>
		/// Rebuilds the selection from the live map and drops any entry that no longer matches.
		/// Units come first, in _currentUnitEntries order. Items follow in OI pool order, and trees
		/// come last, sorted by row and then column. It returns an empty list when there is no map
		/// or no selection.
		/// </summary>
		private List<WorkflowTarget> WorkflowTargetsDirect166()
		{
			List<WorkflowTarget> targets = new List<WorkflowTarget>();
			if (_currentMap == null || _workflowSelection.Count == 0)
			{
				return targets;
			}
			// Sets make each lookup constant time and merge duplicate selections.
			HashSet<(AssetKind Kind, int Id, int Offset)> units = new HashSet<(AssetKind, int, int)>();
			HashSet<(int Id, int Offset)> items = new HashSet<(int, int)>();
			List<WorkflowTarget> trees = new List<WorkflowTarget>();
			foreach (WorkflowTarget selected in _workflowSelection)
			{
				switch (selected.Kind)
				{
				case AssetKind.Item:
					items.Add((selected.Id, selected.Offset));
					break;
				case AssetKind.Tree:
					trees.Add(selected);
					break;
				// Any kind other than Item or Tree is matched as a unit.
				default:
					units.Add((selected.Kind, selected.Id, selected.Offset));
					break;
				}
			}
			if (units.Count > 0)
			{
				foreach (UnitEntry currentUnitEntry in _currentUnitEntries)
				{
					if (IsSpawnable(currentUnitEntry) && TryGetAssetKindForUnit(currentUnitEntry, out var kind) && units.Contains((kind, currentUnitEntry.Id, currentUnitEntry.Offset)))
					{
						// Pixel positions become tiles by integer division, e.g. Xpx 100 becomes
						// tile 3.
						targets.Add(new WorkflowTarget(kind, currentUnitEntry.Id, currentUnitEntry.Offset, currentUnitEntry.Xpx / 32, currentUnitEntry.Ypx / 32));
					}
				}
			}
			if (items.Count > 0)
			{
				foreach (int offset in EnumerateOiPool(_currentMap.GI, _currentMap.OI, 206))
				{
					// In an OI entry, the byte at offset is the item id, and offset+1 and offset+2
					// are its tile X and Y.
					if (items.Contains((_currentMap.OI[offset], offset)))
					{
						targets.Add(new WorkflowTarget(AssetKind.Item, _currentMap.OI[offset], offset, _currentMap.OI[offset + 1], _currentMap.OI[offset + 2]));
					}
				}
			}
			// A tree survives only if it is on the map and bits 11–15 of its background word equal
			// its Id. For example, a word of 0x5800 shifted right 11 and masked gives 11. The
			// bounds test comes first, so GetBg is never called off the map.
			foreach (WorkflowTarget tree in from t in trees.Distinct().OrderBy((WorkflowTarget t) => t.Y).ThenBy((WorkflowTarget t) => t.X)
				where t.X >= 0 && t.Y >= 0 && t.X < _currentMapWidth && t.Y < _currentMapHeight && ((_currentMap.GetBg(t.X, t.Y) >> 11) & 0x1F) == t.Id
				select t)
			{
				targets.Add(new WorkflowTarget(AssetKind.Tree, tree.Id, 0, tree.X, tree.Y));
			}
			return targets;
		}

		/// <summary>
		/// With IdleScan on, a fingerprint is reused while the edit revision, the document
		/// generation, the map key and the same map object all match, for under 10,000 ms. For
		/// example, a fingerprint taken at tick 50,000 is reused at 59,999 and recomputed at
		/// 60,000.
		/// </summary>
		private string TimerFingerprint166()
		{
			if (!MapFix166.IdleScan)
			{
				return DocumentFingerprint();
			}
			(long, long, string, object) key = (_mapEditRevision, _mapDocumentGeneration, _currentMapKey, _currentMap);
			long tickCount = Environment.TickCount64;
			(long, long, string, object, string)? fingerprintCache = _fingerprintCache166;
			if (fingerprintCache.HasValue)
			{
				(long, long, string, object, string) cached = fingerprintCache.GetValueOrDefault();
				// The map is compared as object, which is a reference comparison, so a reloaded
				// map always misses the cache.
				if (cached.Item1 == key.Item1 && cached.Item2 == key.Item2 && cached.Item3 == key.Item3 && cached.Item4 == key.Item4 && tickCount - _fingerprintTaken166 < 10000)
				{
					return cached.Item5;
				}
			}
			string fingerprint = DocumentFingerprint();
			_fingerprintCache166 = (key.Item1, key.Item2, key.Item3, key.Item4, fingerprint);
			_fingerprintTaken166 = tickCount;
			// Counts recomputations only, not cache hits.
			_fingerprintsTaken166++;
			return fingerprint;
		}

		/// <summary>
		/// Caches one CRC per tile index. `native` is read only the first time an index is seen
		/// after a reset, and later calls return the stored value.
		/// </summary>
		private uint HdTileCrc166(int tile, ReadOnlySpan<byte> native)
		{
			if (!MapFix166.HdCrcCache || _tiles == null)
			{
				return HdArtPack.Crc32(native);
			}
			// The cache resets when the tile array or the tile set changes, or when it covers
			// fewer tiles than _tiles holds. The extra slot covers a partial last tile.
			if (_hdCrc166.Tiles != _tiles || _hdCrc166.Set != _tilesSet || _hdCrc166.Crc.Length * TileByteSize < _tiles.Length)
			{
				_hdCrc166 = (_tiles, _tilesSet, new uint[_tiles.Length / TileByteSize + 1], new bool[_tiles.Length / TileByteSize + 1]);
			}
			if (!_hdCrc166.Known[tile])
			{
				_hdCrc166.Crc[tile] = HdArtPack.Crc32(native);
				_hdCrc166.Known[tile] = true;
			}
			return _hdCrc166.Crc[tile];
		}

		/// <summary>
		/// If tileId is one of several material variants, a variant is picked from the cell
		/// position. For example, with 3 variants and Variant returning 7, the cell gets index 1.
		/// Any other tile id is returned unchanged.
		/// </summary>
		private int BrushTileAt166(int tileId, int x, int y)
		{
			ushort[] materialVariants = _materialVariants166;
			if (MapFix166.MaterialBrush && materialVariants != null && materialVariants.Length > 1 && materialVariants.Contains((ushort)tileId))
			{
				return materialVariants[AutoTileBrush.Variant(x, y) % materialVariants.Length];
			}
			return tileId;
		}

		/// <summary>
		/// Returns the cells one brush stamp covers. Size 1 returns the cell itself without a
		/// bounds check. Size 2 is a full square, because the circle test applies only from size 3.
		/// Sizes of 3 and up keep cells whose offset from the centre is within the radius.
		/// </summary>
		private IEnumerable<(int X, int Y)> RawBrushCells166(int x, int y)
		{
			int size = (MapFix166.MaterialBrush ? Math.Clamp(_rawBrushSize166, 1, 5) : 1);
			if (size == 1)
			{
				yield return (X: x, Y: y);
				yield break;
			}
			// Size 5 gives a radius of 2.5 (6.25 squared). Its corner (2,2) is at 8 and is
			// dropped, while (2,1) is at 5 and kept, so the stamp has 21 cells. For size 3 the
			// corner is at 2 against 2.25, so the full 3×3 is kept.
			double radius = size / 2.0;
			double centre = (size - 1) / 2.0;
			// Integer division puts even sizes off centre: size 4 starts one cell left and up and
			// reaches two cells right and down.
			int x0 = x - (size - 1) / 2;
			int y0 = y - (size - 1) / 2;
			for (int dy = 0; dy < size; dy++)
			{
				for (int dx = 0; dx < size; dx++)
				{
					double ox = dx - centre;
					double oy = dy - centre;
					if (!(size >= 3 && ox * ox + oy * oy > radius * radius))
					{
						int cellX = x0 + dx;
						int cellY = y0 + dy;
						// Cells outside the map are skipped.
						if (cellX >= 0 && cellY >= 0 && cellX < _currentMapWidth && cellY < _currentMapHeight)
						{
							yield return (X: cellX, Y: cellY);
						}
					}
				}
			}
		}

		private void RawBrushSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is ComboBox comboBox)
			{
				// Index 0 means size 1; no selection (-1) clamps to 1.
				_rawBrushSize166 = Math.Clamp(comboBox.SelectedIndex + 1, 1, 5);
			}
		}

		/// <summary>
		/// Returns true when the key was handled. Modifiers must match exactly, so Ctrl+Alt+Z does
		/// not trigger redo.
		/// </summary>
		private bool HandleKeys166(KeyEventArgs e)
		{
			if (!MapFix166.Keys || CampaignActive || IsTextInputFocused() || _currentMap == null)
			{
				return false;
			}
			ModifierKeys modifiers = Keyboard.Modifiers;
			if (e.Key == Key.Z && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
			{
				Redo_Click(this, new RoutedEventArgs());
				return true;
			}
			if (e.Key == Key.F && modifiers == ModifierKeys.Control)
			{
				OpenMapSearch_Click(this, new RoutedEventArgs());
				return true;
			}
			if (e.Key == Key.A && modifiers == ModifierKeys.Control)
			{
				SelectAllInFilter166();
				return true;
			}
			if (e.Key == Key.Delete && modifiers == ModifierKeys.None && _editTiles && _selectedTiles.Count > 0)
			{
				DeleteSelectedTiles166();
				return true;
			}
			return false;
		}

		/// <summary>
		/// If the inspector draft cannot be committed, nothing changes. Tile editing selects every
		/// cell. The asset tool selects the whole map rectangle. Otherwise every workflow target is
		/// selected, switching to the inspect tool first when in edit mode.
		/// </summary>
		private void SelectAllInFilter166()
		{
			if (!CommitInspectorDraft() || _currentMap == null)
			{
				return;
			}
			if (_editTiles)
			{
				_selectedTiles.Clear();
				for (int row = 0; row < _currentMapHeight; row++)
				{
					for (int col = 0; col < _currentMapWidth; col++)
					{
						// Tile keys put the row in the high 16 bits and the column in the low 16
						// bits.
						_selectedTiles.Add((row << 16) | col);
					}
				}
				UpdateTileSelectionVisuals();
				MapNote($"Selected all {_selectedTiles.Count} terrain tiles.");
				return;
			}
			if (_editMode && _assetSelectionToolEnabled)
			{
				_assetSelectionMinX = 0;
				_assetSelectionMinY = 0;
				_assetSelectionMaxX = _currentMapWidth - 1;
				_assetSelectionMaxY = _currentMapHeight - 1;
				_assetSelectionActive = true;
				_selectedAssetTiles.Clear();
				PopulateSelectedAssetTiles(0, 0, _currentMapWidth - 1, _currentMapHeight - 1);
				UpdateAssetSelectionVisuals();
				MapNote("Selected the whole map (" + T166(GetAssetSelectionFilterLabel()) + ").");
				return;
			}
			if (_editMode)
			{
				InspectTool_Click(this, new RoutedEventArgs());
			}
			SetWorkflowTargets(AllWorkflowTargets().ToList());
			UpdateSelectedPanel();
			UpdateSelectedOverlay();
			UpdateWorkflowSelectionOverlay();
			RefreshWorkflowContext();
			MapNote(WorkflowSelectionSummary);
		}

		/// <summary>
		/// Builds the tile bounding box of everything that differs between two snapshots. The view
		/// is moved only when that box is fully outside the visible area.
		/// </summary>
		private void FocusHistoryChange166(MapEditSnapshot before, MapEditSnapshot after)
		{
			if (!MapFix166.UndoFocus || _currentMap == null || MapScroll == null)
			{
				return;
			}
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = -1;
			int maxY = -1;
			// Points outside the map are ignored, so the box never leaves the map.
			void Add(int vx, int vy)
			{
				if (vx >= 0 && vy >= 0 && vx < _currentMapWidth && vy < _currentMapHeight)
				{
					minX = Math.Min(minX, vx);
					minY = Math.Min(minY, vy);
					maxX = Math.Max(maxX, vx);
					maxY = Math.Max(maxY, vy);
				}
			}
			if (before.Bg != null && after.Bg != null && before.Bg.Length == after.Bg.Length)
			{
				// Background data uses two bytes per tile on a 256-tile row. For example, byte
				// 1030 is cell 515, which is tile (3,2).
				for (int i = 0; i + 1 < before.Bg.Length; i += 2)
				{
					if (before.Bg[i] != after.Bg[i] || before.Bg[i + 1] != after.Bg[i + 1])
					{
						Add((i / 2) % 256, (i / 2) / 256);
					}
				}
			}
			// Both snapshots are visited so a moved object adds both its old and new positions.
			// Records are 96 bytes and the first one is skipped. Only the first 88 bytes are
			// compared, and a record counts only where byte 0 is non-zero in that snapshot.
			foreach (byte[] ob in new byte[2][] { before.Ob, after.Ob })
			{
				if (before.Ob != null && after.Ob != null && before.Ob.Length == after.Ob.Length && ob != null)
				{
					for (int j = 96; j + 96 <= ob.Length; j += 96)
					{
						if (!before.Ob.AsSpan(j, 88).SequenceEqual(after.Ob.AsSpan(j, 88)) && ob[j] != 0)
						{
							// Pixel X and Y are at record bytes 43 and 45 and are divided by 32 to
							// get tiles.
							Add(BitConverter.ToUInt16(ob, j + 43) / 32, BitConverter.ToUInt16(ob, j + 45) / 32);
						}
					}
				}
			}
			byte[][] oiSnapshots = new byte[2][] { before.Oi, after.Oi };
			foreach (byte[] oi in oiSnapshots)
			{
				if (before.Oi == null || after.Oi == null || before.Oi.Length != after.Oi.Length || oi == null)
				{
					continue;
				}
				// OI entries skip the first slot and compare their first 8 bytes. Bytes 1 and 2
				// hold the tile position.
				for (int k = OiEntrySize; k + OiEntrySize <= oi.Length; k += OiEntrySize)
				{
					if (!before.Oi.AsSpan(k, 8).SequenceEqual(after.Oi.AsSpan(k, 8)) && oi[k] != 0)
					{
						Add(oi[k + 1], oi[k + 2]);
					}
				}
			}
			// maxX still being -1 means no changed tile was found on the map.
			if (maxX < 0)
			{
				return;
			}
			// Zoom has a floor of 0.05, so the division never uses zero. The viewport is converted
			// to map pixels: a scroll offset of 640 at zoom 2 becomes 320.
			double scale = Math.Max(0.05, _zoom);
			Rect view = new Rect(MapScroll.HorizontalOffset / scale, MapScroll.VerticalOffset / scale, MapScroll.ViewportWidth / scale, MapScroll.ViewportHeight / scale);
			if (!view.IntersectsWith(new Rect(minX * 32, minY * 32, (maxX - minX + 1) * 32, (maxY - minY + 1) * 32)))
			{
				FrameTiles166(minX, minY, maxX, maxY);
				MapNote($"Undo/Redo changed tiles {minX},{minY} to {maxX},{maxY}; the view moved there.");
			}
		}

		/// <summary>
		/// The choices file sits in the same folder as the settings file.
		/// </summary>
		private static string PlaytestChoicesPath166 => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SettingsPath), "playtest-choices.json");

		/// <summary>
		/// The key is the map's Guid in "N" format when it is set and not empty, otherwise the map
		/// path. A null key turns off both reading and saving.
		/// </summary>
		private string PlaytestChoiceKey166()
		{
			Guid? id = _customMapInfo?.Id;
			if (id.HasValue && id != Guid.Empty)
			{
				return id.Value.ToString("N");
			}
			return _customMapPath;
		}

		/// <summary>
		/// Returns player, difficulty and view in stored array order. It returns null when the
		/// feature is off, there is no key or file, the file is unreadable or malformed, or the
		/// entry is missing or does not have exactly 3 values.
		/// </summary>
		private (int Player, int Difficulty, int View)? ReadPlaytestChoice166()
		{
			string key;
			if (!MapFix166.PlaytestLoop || (key = PlaytestChoiceKey166()) == null)
			{
				return null;
			}
			try
			{
				if (!File.Exists(PlaytestChoicesPath166))
				{
					return null;
				}
				Dictionary<string, int[]> choices = JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(PlaytestChoicesPath166));
				if (choices == null || !choices.TryGetValue(key, out int[] value) || value == null || value.Length != 3)
				{
					return null;
				}
				return (value[0], value[1], value[2]);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads, updates and rewrites the whole file. A file that cannot be parsed raises
		/// JsonException, which skips the save entirely.
		/// </summary>
		private void SavePlaytestChoice166(MapPlaytestWindow window)
		{
			string key;
			if (MapFix166.PlaytestLoop && (key = PlaytestChoiceKey166()) != null)
			{
				try
				{
					Dictionary<string, int[]> dictionary;
					if (!File.Exists(PlaytestChoicesPath166))
					{
						dictionary = new Dictionary<string, int[]>();
					}
					else
					{
						dictionary = JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(PlaytestChoicesPath166)) ?? new Dictionary<string, int[]>();
					}
					dictionary[key] = new int[3] { window.ChosenPlayer, window.ChosenDifficulty, window.ChosenView };
					// Caps the stored entries at 200.
					while (dictionary.Count > 200)
					{
						dictionary.Remove(dictionary.Keys.First());
					}
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PlaytestChoicesPath166)!);
					// Writing to a temporary file and then replacing means an interrupted write
					// leaves the previous file whole.
					string tempPath = PlaytestChoicesPath166 + ".tmp";
					File.WriteAllText(tempPath, JsonSerializer.Serialize(dictionary));
					File.Move(tempPath, PlaytestChoicesPath166, overwrite: true);
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
				{
				}
			}
		}

		/// <summary>
		/// Saves first when the map has a path or unsaved changes. It stops if changes remain after
		/// the save, so the playtest never runs stale data. An open non-campaign playtest window is
		/// reused, and otherwise a new playtest starts.
		/// </summary>
		private async void SaveAndPlaytest166()
		{
			if (CampaignActive || _currentMap == null || _studioBusy)
			{
				return;
			}
			if (_customMapPath != null || HasDocumentChanges)
			{
				await SaveCustomMapAsync(false);
				if (HasDocumentChanges)
				{
					return;
				}
			}
			MapPlaytestWindow playtestWindow = _playtestWindow;
			if (playtestWindow != null && !_playtestCampaign)
			{
				playtestWindow.Activate();
				await playtestWindow.StartAsync();
			}
			else
			{
				PlaytestDocument_Click(this, new RoutedEventArgs());
			}
		}

		internal static string? TinyMapWarning166(int width, int height)
		{
			// A warning is produced only when either dimension is below one screen's worth of
			// tiles.
			if (!MapFix166.TinyMapWarn || (width >= ScreenTilesWide166 && height >= ScreenTilesHigh166))
			{
				return null;
			}
			return $"This map is smaller than one game screen ({ScreenTilesWide166} × {ScreenTilesHigh166} tiles at 640 × 480). The game accepts it, but the camera shows black beyond its edges and may not scroll. Use it anyway?";
		}

		/// <summary>
		/// Clears any earlier drag state first. A drag is armed only for a single selection whose
		/// unit is found under the press point with the same Offset. The point is in map pixels.
		/// </summary>
		private bool BeginDragMove166(Point point)
		{
			_dragMoveEntity166 = null;
			_dragMoving166 = false;
			UnitEntry selectedEntry;
			if (!MapFix166.DragMove || (selectedEntry = _selectedEntry) == null || WorkflowTargets().Count > 1)
			{
				return false;
			}
			// Floor, rather than a cast, sends negative pixels to tile -1 instead of tile 0.
			int tileX = (int)Math.Floor(point.X / 32.0);
			int tileY = (int)Math.Floor(point.Y / 32.0);
			UnitEntry unitEntry = FindBestUnitEntryAtPoint(point.X, point.Y, tileX, tileY);
			if (unitEntry == null || unitEntry.Offset != selectedEntry.Offset)
			{
				return false;
			}
			_dragMoveEntity166 = selectedEntry;
			_dragMoveStart166 = point;
			return true;
		}

		/// <summary>
		/// Returns true for as long as a drag is armed, even below the threshold. Once the
		/// threshold is passed, the drag stays in moving mode until it ends.
		/// </summary>
		private bool ContinueDragMove166(Point point)
		{
			UnitEntry? dragMoveEntity = _dragMoveEntity166;
			if (dragMoveEntity == null)
			{
				return false;
			}
			double threshold = DragThreshold166(5.0);
			if (!_dragMoving166 && Math.Abs(point.X - _dragMoveStart166.X) < threshold && Math.Abs(point.Y - _dragMoveStart166.Y) < threshold)
			{
				return true;
			}
			_dragMoving166 = true;
			(int, int) target = DragMoveTarget166(dragMoveEntity, point);
			var (targetX, targetY) = target;
			MapPoint[] footprint = MapStartLocations.Footprint(dragMoveEntity.Id, new MapPoint(targetX, targetY)).ToArray();
			// The ghost spans from the target to the footprint's furthest cell. For example, a
			// maximum X of targetX+2 gives a width of 3.
			int width = footprint.Max((MapPoint p) => p.X) - targetX + 1;
			int height = footprint.Max((MapPoint p) => p.Y) - targetY + 1;
			ShowWorkflowGhost(new Point(targetX * 32, targetY * 32), new Point((targetX + width) * 32, (targetY + height) * 32));
			bool fits;
			// The unit's own offset is excluded so it does not collide with itself.
			if (GroundProblem166(dragMoveEntity.Id, targetX, targetY, new HashSet<int> { dragMoveEntity.Offset }) == null)
			{
				fits = BuildingFitsMap(dragMoveEntity.Id, targetX, targetY);
			}
			else
			{
				fits = false;
			}
			bool flag = fits;
			if (Fix167Map.LockEdits && IsLayerLocked166(MapLayer166.Objects))
			{
				flag = false;
			}
			// Goldenrod means the move would pass the ground, map-fit and layer-lock checks;
			// IndianRed means it would not.
			_workflowGhost.Stroke = (flag ? Brushes.Goldenrod : Brushes.IndianRed);
			return true;
		}

		private (int X, int Y) DragMoveTarget166(UnitEntry entity, Point point)
		{
			// The pointer delta is rounded to whole tiles: 47 px becomes 1 tile and 49 px becomes
			// 2. The result is clamped to the map.
			int dx = (int)Math.Round((point.X - _dragMoveStart166.X) / 32.0);
			int dy = (int)Math.Round((point.Y - _dragMoveStart166.Y) / 32.0);
			return (Math.Clamp(entity.Xpx / 32 + dx, 0, _currentMapWidth - 1), Math.Clamp(entity.Ypx / 32 + dy, 0, _currentMapHeight - 1));
		}

		/// <summary>
		/// Drag state and the ghost are cleared before anything else. It returns false for a press
		/// that never passed the threshold, true when the tile is unchanged, and otherwise the
		/// result of the move.
		/// </summary>
		private bool EndDragMove166(Point point)
		{
			UnitEntry dragMoveEntity166 = _dragMoveEntity166;
			if (dragMoveEntity166 == null)
			{
				return false;
			}
			bool dragMoving166 = _dragMoving166;
			_dragMoveEntity166 = null;
			_dragMoving166 = false;
			_workflowGhost.Stroke = Brushes.Goldenrod;
			HideWorkflowGhost();
			if (!dragMoving166)
			{
				return false;
			}
			var (targetX, targetY) = DragMoveTarget166(dragMoveEntity166, point);
			if (targetX == dragMoveEntity166.Xpx / 32 && targetY == dragMoveEntity166.Ypx / 32)
			{
				return true;
			}
			return MoveEntityTo166(dragMoveEntity166, targetX, targetY);
		}

		/// <summary>
		/// Checks the layer lock, then the map fit, then the ground (unless placement is forced),
		/// then commits the draft. The move is applied through the inspector boxes so it takes the
		/// same edit path as typed coordinates.
		/// </summary>
		internal bool MoveEntityTo166(UnitEntry entity, int tx, int ty)
		{
			if (LockStopsEdit167(MapLayer166.Objects))
			{
				return false;
			}
			if (!BuildingFitsMap(entity.Id, tx, ty))
			{
				MapNote("Place the whole building inside the map boundary.");
				return false;
			}
			string problem;
			if (!PlacementForced166 && (problem = GroundProblem166(entity.Id, tx, ty, new HashSet<int> { entity.Offset })) != null)
			{
				MapNote(T166(problem) + " " + T166("Hold Shift to place it anyway."));
				return false;
			}
			if (!CommitInspectorDraft())
			{
				return false;
			}
			UnitEntry live = _currentUnitEntries.FirstOrDefault((UnitEntry u) => u.Offset == entity.Offset && u.Id == entity.Id);
			if (live == null)
			{
				return false;
			}
			_selectedEntry = live;
			UpdateSelectedPanel();
			// The sub-tile offset is kept: Xpx 100 moved to tile 7 becomes 228.
			SelXBox.Text = (tx * 32 + live.Xpx % 32).ToString();
			SelYBox.Text = (ty * 32 + live.Ypx % 32).ToString();
			// Turns off InspectorGroundNote166 during the apply. The finally block clears the flag
			// even if the apply throws.
			_moveWithoutGroundNote166 = true;
			bool applied;
			try
			{
				applied = ApplySelectedEntityEdits(true);
			}
			finally
			{
				_moveWithoutGroundNote166 = false;
			}
			if (!applied)
			{
				UpdateSelectedPanel();
				return false;
			}
			RenderMap();
			// The entry is looked up again by offset after RenderMap, rather than keeping `live`.
			_selectedEntry = _currentUnitEntries.FirstOrDefault((UnitEntry u) => u.Offset == live.Offset);
			WorkflowTarget workflowTarget = CurrentSingleWorkflowTarget();
			SetWorkflowTargets(workflowTarget != null ? new WorkflowTarget[1] { workflowTarget } : Array.Empty<WorkflowTarget>());
			UpdateSelectedPanel();
			UpdateSelectedOverlay();
			UpdateDocumentStatus();
			MapNote($"Moved to tile {tx},{ty}. Ctrl+Z undoes the move.");
			return true;
		}

		/// <summary>
		/// The note is queued at Background priority, so it is shown after the current dispatcher
		/// work finishes.
		/// </summary>
		private void InspectorGroundNote166(UnitEntry entity, int tx, int ty)
		{
			if (!_moveWithoutGroundNote166 && (entity.Xpx / 32 != tx || entity.Ypx / 32 != ty))
			{
				string problem = GroundProblem166(entity.Id, tx, ty, new HashSet<int> { entity.Offset });
				if (problem != null)
				{
					base.Dispatcher.BeginInvoke(new Action(delegate
					{
						MapNote(T166($"Moved to tile {tx},{ty}.") + " " + T166(problem) + " " + T166("Check map lists it."));
					}), DispatcherPriority.Background, Array.Empty<object>());
				}
			}
		}

		/// <summary>
		/// Draws every selected tile as a rectangle in a single Path and hides the per-tile
		/// rectangles. It returns false without changes when the flag is off or a canvas is
		/// missing.
		/// </summary>
		private bool UpdateAssetSelectionVisuals166()
		{
			if (!MapFix166.SelectionLayer || AssetSelectionCanvas == null || MapImage == null)
			{
				return false;
			}
			foreach (Rectangle selectedAssetRect in _selectedAssetRects)
			{
				selectedAssetRect.Visibility = Visibility.Collapsed;
			}
			// The shape is created once and reused on later calls.
			if (_selectedAssetShape166 == null)
			{
				_selectedAssetShape166 = new Path
				{
					Stroke = new SolidColorBrush(Color.FromArgb(byte.MaxValue, 16, 185, 129)),
					StrokeThickness = 1.0,
					Fill = new SolidColorBrush(Color.FromArgb(34, 16, 185, 129)),
					IsHitTestVisible = false
				};
				AssetSelectionCanvas.Children.Add(_selectedAssetShape166);
			}
			StreamGeometry streamGeometry = new StreamGeometry();
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				foreach (int selectedAssetTile in _selectedAssetTiles)
				{
					// Tile keys hold x in the low 16 bits and y shifted by 16. Corners
					// are translated from image to canvas on every call, so zoom and scroll are
					// followed.
					int tileX = selectedAssetTile & 0xFFFF;
					int tileY = (selectedAssetTile >> 16) & 0xFFFF;
					// Keys outside the current map size are skipped.
					if (tileX < _currentMapWidth && tileY < _currentMapHeight)
					{
						Point topLeft = MapImage.TranslatePoint(new Point(tileX * 32.0, tileY * 32.0), AssetSelectionCanvas);
						Point bottomRight = MapImage.TranslatePoint(new Point((tileX + 1) * 32.0, (tileY + 1) * 32.0), AssetSelectionCanvas);
						streamGeometryContext.BeginFigure(topLeft, isFilled: true, isClosed: true);
						streamGeometryContext.PolyLineTo(new Point[3]
						{
							new Point(bottomRight.X, topLeft.Y),
							bottomRight,
							new Point(topLeft.X, bottomRight.Y)
						}, isStroked: true, isSmoothJoin: false);
					}
				}
			}
			// Freezing makes the geometry read-only before it is assigned.
			streamGeometry.Freeze();
			_selectedAssetShape166.Data = streamGeometry;
			_selectedAssetShape166.Visibility = ((_selectedAssetTiles.Count == 0) ? Visibility.Collapsed : Visibility.Visible);
			return true;
		}

		private SKRect? LayerWindow166()
		{
			if (!MapFix166.VisibleLayers)
			{
				return null;
			}
			// The render region is padded by 256 px, which is 8 tiles, on every side.
			return new SKRect((float)_renderRegion.Left - 256, (float)_renderRegion.Top - 256, (float)_renderRegion.Right + 256, (float)_renderRegion.Bottom + 256);
		}

		/// <summary>
		/// Converts the window to a tile range with exclusive X1 and Y1, clamped to the map. For
		/// example, a left edge of -256 gives 0 and a right edge of 1000 gives ceil(31.25) = 32.
		/// With no window, the whole map is used.
		/// </summary>
		private (int X0, int Y0, int X1, int Y1) LayerTiles166(PwarMap map)
		{
			if (_layerWindow166 is not SKRect window)
			{
				return (X0: 0, Y0: 0, X1: map.Width, Y1: map.Height);
			}
			int x0 = Math.Clamp((int)Math.Floor(window.Left / 32f), 0, map.Width);
			int y0 = Math.Clamp((int)Math.Floor(window.Top / 32f), 0, map.Height);
			int x1 = Math.Clamp((int)Math.Ceiling(window.Right / 32f), 0, map.Width);
			int y1 = Math.Clamp((int)Math.Ceiling(window.Bottom / 32f), 0, map.Height);
			return (X0: x0, Y0: y0, X1: x1, Y1: y1);
		}

		/// <summary>
		/// With the flag off, every call returns a new bitmap. With it on, the bitmap behind
		/// `cached` is reused, and is disposed and replaced whenever the size changes.
		/// </summary>
		private SKBitmap LayerBitmap166(ref SKBitmap cached, int w, int h)
		{
			if (!MapFix166.VisibleLayers)
			{
				return new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
			}
			if (cached == null || cached.Width != w || cached.Height != h)
			{
				cached?.Dispose();
				cached = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
			}
			return cached;
		}
    }
