/*
 * Handles clicks on the map image in the editor: it selects and describes assets, erases them, and
 * fills in new OB entries during placement. A left-button release goes through a chain of handlers
 * (paste, terrain pick, camera, tile tools, brushes). If none of them takes the click,
 * HandleMapClick erases, places or selects. Erasing tries three stores in turn: 96-byte OB nodes
 * on an intrusive list whose heads live in GI, ground items on an OI list whose heads also live in
 * GI, and the tree bits of BG words. After each successful click removal, the edited buffers are
 * stored in the per-map override dictionaries keyed by _currentMapKey, and workflow tracking is
 * told to forget the target.
 */
using Microsoft.Win32;
using SkiaSharp;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JurassicWar.Core.Maps;
using JurassicWar.Editor.Models;
using JurassicWar.Render;

namespace JurassicWar.Editor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns false without changing anything when GI is shorter than 198 bytes, when the
        /// target or any link visited fails IsValidObPoolOffset, or when the target cannot be
        /// reached from the map head. Every check runs before the first write, so a false result
        /// leaves OB and GI untouched.
        /// </summary>
        private bool TryReturnObNodeToFreePool(byte[] ob, int targetOffset)
        {
            // Delete from the map's intrusive OB list and put the 96-byte node at the free head:
            // links at +88 (prev) and +92 (next), list head at GI[190..194], free head at GI[194..198].
            var g = _currentMap?.GI;
            if (g == null || g.Length < 0xC6 || !IsValidObPoolOffset(ob, (uint)targetOffset))
                return false;
            uint mapHead = BinaryPrimitives.ReadUInt32LittleEndian(g.AsSpan(0xBE, 4));
            uint oldFreeHead = BinaryPrimitives.ReadUInt32LittleEndian(g.AsSpan(0xC2, 4));
            if (oldFreeHead != 0 && !IsValidObPoolOffset(ob, oldFreeHead))
                return false;
            // prev follows the walk so that the predecessor's next link can be rewritten later.
            // The seen set stops the loop on a cyclic list: the walk ends on a node it has already
            // visited, scan differs from the target, and the method returns false.
            uint scan = mapHead, prev = 0;
            var seen = new HashSet<uint>();
            while (scan != 0 && seen.Add(scan))
            {
                if (!IsValidObPoolOffset(ob, scan))
                    return false;
                if ((int)scan == targetOffset)
                    break;
                prev = scan;
                scan = BinaryPrimitives.ReadUInt32LittleEndian(ob.AsSpan((int)scan + 92, 4));
            }
            if ((int)scan != targetOffset)
                return false;
            uint next = BinaryPrimitives.ReadUInt32LittleEndian(ob.AsSpan(targetOffset + 92, 4));
            if (next != 0 && !IsValidObPoolOffset(ob, next))
                return false;
            // A prev of zero means the target was the list head, so the GI head word takes over
            // the target's successor.
            if (prev == 0)
                BinaryPrimitives.WriteUInt32LittleEndian(g.AsSpan(0xBE, 4), next);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan((int)prev + 92, 4), next);
            // The successor's back link at +88 is pointed at the old predecessor. This is zero
            // when the target was the head.
            if (next != 0)
                BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan((int)next + 88, 4), prev);
            // The old free head gets the removed node as its predecessor. The node's own +88 ends
            // up zero after the clear below, so it sits first on the free list.
            if (oldFreeHead != 0)
                BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan((int)oldFreeHead + 88, 4), (uint)targetOffset);
            // The type byte is read before Array.Clear wipes the node, because it decides the
            // AssetKind passed to ForgetRemovedWorkflowTarget.
            byte removedId = ob[targetOffset];
            _customMapInfo?.AssetInstances?.RemoveAll(i => i.Offset == targetOffset);
            if (_selectedEntry?.Offset == targetOffset)
                _selectedEntry = null;
            // Clearing all 96 bytes erases the id, the stats and both links. Only the next link is
            // then set, to the previous free head.
            Array.Clear(ob, targetOffset, 96);
            InvalidateCampaignTargetIdentity(targetOffset);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(targetOffset + 92, 4), oldFreeHead);
            BinaryPrimitives.WriteUInt32LittleEndian(g.AsSpan(0xC2, 4), (uint)targetOffset);
            // Without a map key the new buffers are not recorded as overrides; only _currentMapOb
            // is updated.
            if (!string.IsNullOrEmpty(_currentMapKey))
            {
                _obOverrides[_currentMapKey] = ob;
                _giOverrides[_currentMapKey] = g;
            }
            _currentMapOb = ob;
            // Ids up to 13 count as units, 14 to 25 as critters, and anything higher as buildings.
            // For example, id 20 maps to Critter.
            ForgetRemovedWorkflowTarget(removedId <= 13 ? AssetKind.Unit :
                removedId <= 25 ? AssetKind.Critter : AssetKind.Building, targetOffset);
            return true;
        }

        /// <summary>
        /// Gets the stats from TryGetPlacementStats and returns silently if there are none. The
        /// food supply slot is handled only for unit ids 1 to 13, and only when the unit is not
        /// being placed from a copied loadout.
        /// </summary>
        private void ApplyBaseStatsToObEntry(byte[] ob, int offset, int id)
        {
            if (!TryGetPlacementStats(id, out var s)) return;
            // The entry is skipped unless a full 16-byte span fits before the end of OB.
            if (offset + 16 >= ob.Length) return; // must be inside OB

            // Base food is a supply lane, not a separate OB field.  The first empty of
            // +29/+30/+31 takes it; type code 30 is food.
            if (!_placingCopiedLoadout && id >= 1 && id <= 13 && offset + 31 < ob.Length)
            {
                // With Food at zero, any food code in the three supply slots is cleared so the
                // unit carries no food lane.
                if (s.Food == 0)
                {
                    for (int i = 29; i <= 31; i++) if (ob[offset + i] == 30) ob[offset + i] = 0;
                }
                else
                {
                    var supplies = ob.AsSpan(offset + 29, 3);
                    // A slot that already holds the food code is left alone. Otherwise the first
                    // zero slot gets it. For example, slots [5,0,9] become [5,30,9], and [5,7,9]
                    // throws.
                    if (!supplies.Contains((byte)30))
                    {
                        int free = supplies.IndexOf((byte)0);
                        if (free < 0)
                            throw new InvalidDataException("Food needs a free supply slot. Clear one supply slot or set Food to 0.");
                        ob[offset + 29 + free] = 30;
                    }
                }
            }

            // We keep our normal structure but ALSO store base values at the original combat fields (8..14)
            // so the real game can read them from OB.
            // Layout:
            // +8  HP
            // +9  MP (alt)
            // +10 MaxHP
            // +11 OP
            // +12 DP
            // +13 MP
            // +14 VP
            // +15/+16: Food
            ob[offset + 8] = s.HP;
            // The alternate MP byte at +9 is what ApplyDefaultUnitObState later reads to compute
            // the ability mask.
            ob[offset + 9] = s.MP;
            // MaxHP is written with the same HP value, so a placed entry starts at full health.
            ob[offset + 10] = s.HP;
            ob[offset + 11] = s.OP;
            ob[offset + 12] = s.DP;

            // Custom pack IDs take their movement from the pack stats; all others use ordinary MP.
            ob[offset + 13] = _packDefinitions.TryGetValue(id, out var definition)
                && definition.Stats is { } stats ? (byte)stats[1] : s.MP;
            ob[offset + 14] = s.VP;
            // Food is stored little-endian across two bytes. For example, Food 300 gives +15 = 44
            // and +16 = 1.
            ob[offset + 15] = (byte)(s.Food & 0xFF);
            ob[offset + 16] = (byte)((s.Food >> 8) & 0xFF);
        }

        /// <summary>
        /// Returns without writing unless the entry has at least 88 bytes, since the writes reach
        /// +87. The words zeroed at +23..+38 include +29..+31, the supply slots that
        /// ApplyBaseStatsToObEntry fills, so the order of the two calls decides whether a food slot
        /// survives.
        /// </summary>
        private void ApplyDefaultUnitObState(byte[] ob, int offset, int classId, int tileX, int tileY, int mapWidth, int mapHeight)
        {
            if (offset < 0 || offset + 88 > ob.Length)
                return;

            // Fresh engine state only; spawn callbacks are not run by the editor.
            ob[offset + 3] = 0;
            ob[offset + 4] = 0;
            ob[offset + 5] = 0;
            ob[offset + 6] = 0;
            // The status/toggle byte depends only on the class id.
            ob[offset + 7] = GetDefaultStatusOrToggleMask(classId);
            ob[offset + 17] = 0xFF;
            ob[offset + 18] = 0xFF;

            // MP is read back from +9, so the mask reflects whatever ApplyBaseStatsToObEntry wrote
            // there if it ran earlier.
            int mp = ob[offset + 9];
            uint abilityMask = GameAbilities.ComputeMask(classId, mp);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 19, 4), abilityMask);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 23, 4), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 27, 4), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 31, 4), 0);
            BinaryPrimitives.WriteUInt32LittleEndian(ob.AsSpan(offset + 35, 4), 0);

            // The x word uses tileX before the clamping below. Its pixel value is tileX*32, and
            // the low byte is incremented without carrying into the high byte. For example, tile 5
            // gives 160, stored as 161. Since tileX<<5 leaves the low byte a multiple of 32, at
            // most 0xE0, the increment never wraps.
            ushort xPx = (ushort)(tileX << 5);
            byte xStep = (byte)(xPx & 0xFF);
            xStep++;
            ushort xWord = (ushort)((xPx & 0xFF00) | xStep);
            BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset + 57, 2), xWord);

            ob[offset + 61] = 0x00;
            ob[offset + 63] = 0;
            ob[offset + 66] = 0x3F;
            BinaryPrimitives.WriteUInt16LittleEndian(ob.AsSpan(offset + 75, 2), 0);
            ob[offset + 76] = 0x00;
            ob[offset + 87] = 0x00;

            // Clamps to 0..mapWidth and 0..mapHeight. A non-positive map size skips the upper
            // clamp. For example, tileX 50 on a 40-wide map becomes 40.
            if (tileX < 0) tileX = 0;
            if (tileY < 0) tileY = 0;
            if (mapWidth > 0 && tileX > mapWidth) tileX = mapWidth;
            if (mapHeight > 0 && tileY > mapHeight) tileY = mapHeight;

            // Only the low 8 bits of each coordinate fit in these bytes.
            ob[offset + 64] = (byte)(tileX & 0xFF);
            ob[offset + 65] = (byte)(tileY & 0xFF);

            // Mimic class spawn behaviour. Class 4 keeps its spawn X at 0.
            ob[offset + 85] = classId == 4 ? (byte)0 : (classId >= 26 ? (byte)(classId - 26) : (byte)tileX);
            // Byte +86 is written only for classes below 26 other than 4. For every other class it
            // keeps its previous contents.
            if (classId != 4 && classId < 26) ob[offset + 86] = (byte)tileY;

            // Sight bounds = 7x7 around tile
            int minX = Math.Max(0, tileX - 3);
            int minY = Math.Max(0, tileY - 3);
            // The upper bounds are clamped to the last row and column. For example, tileX 1 on a
            // 40-wide map gives 0..4, and tileX 39 gives 36..39. A map size of zero makes both
            // upper bounds 0.
            int maxX = Math.Min(Math.Max(0, mapWidth - 1), tileX + 3);
            int maxY = Math.Min(Math.Max(0, mapHeight - 1), tileY + 3);
            ob[offset + 81] = (byte)minX;
            ob[offset + 82] = (byte)minY;
            ob[offset + 83] = (byte)maxX;
            ob[offset + 84] = (byte)maxY;
        }

        /// <summary>
        /// Checks three sources in priority order: pack definitions that have stats, then project
        /// placement overrides, then BaseStats. Pack stats map index 0 to HP and indices 2 to 5 to
        /// MP, OP, DP and VP. Index 1 is used separately as movement at +13, and Food is taken from
        /// BaseStats for the same id.
        /// </summary>
        private bool TryGetPlacementStats(int id, out BaseStats.Entry stats)
        {
            if (_packDefinitions.TryGetValue(id, out var definition) && definition.Stats is { } packStats)
            {
                BaseStats.TryGet(id, out var raceBase);
                stats = new BaseStats.Entry((byte)packStats[0], (byte)packStats[2], (byte)packStats[3],
                    (byte)packStats[4], (byte)packStats[5], raceBase.Food);
                return true;
            }
            if (_projectData != null && _projectData.PlacementStatOverrides.TryGetValue(id, out var v))
            {
                stats = new BaseStats.Entry(v.HP, v.MP, v.OP, v.DP, v.VP, v.Food);
                return true;
            }

            return BaseStats.TryGet(id, out stats);
        }

        /// <summary>
        /// Tiles are 32 pixels square. For example, the point (70, 33) gives tile (2, 1). Points
        /// outside the map return false with both outputs set to -1.
        /// </summary>
        private bool TryGetMapTileAtPoint(double px, double py, out int tileX, out int tileY)
        {
            tileX = tileY = -1;
            if (px < 0 || py < 0 || px >= _currentMapWidth * 32d || py >= _currentMapHeight * 32d)
                return false;

            tileX = (int)(px / 32d);
            tileY = (int)(py / 32d);
            return true;
        }

        // =========================================================
        // Editor Actions: Remove OB entity at tile + remove rendered extras (Bg/Oi)
        // =========================================================
        private void TryRemoveAssetAtClick(double px, double py)
        {
            // Mutation starts only after edit mode, a map key, a loaded map and a positive size
            // are all present, the point lies on the map, the Objects layer is not locked, and the
            // inspector draft has been committed.
            try
            {
                if (!_editMode) return;
                if (string.IsNullOrEmpty(_currentMapKey)) return;
                if (_currentMap == null) return;
                if (_currentMapWidth <= 0 || _currentMapHeight <= 0) return;

                if (!TryGetMapTileAtPoint(px, py, out int tileX, out int tileY)) return;
                if (LockStopsEdit167(MapLayer166.Objects)) return;
                if (!CommitInspectorDraft()) return;
                bool removed = false;

                // The active placement kind picks the first store to try. The fixed fallback order
                // OB, item, tree then follows, so a store that already failed can be tried a
                // second time. For example, an active Item tool tries items, then OB, then items
                // again, then trees.
                var activeKind = _activePlacementAsset?.Kind;
                if (activeKind != null)
                {
                    switch (activeKind.Value)
                    {
                        case AssetKind.Item:
                            removed = TryRemoveItemAtTile(tileX, tileY);
                            break;
                        case AssetKind.Tree:
                            removed = TryRemoveTreeAtTile(tileX, tileY);
                            break;
                        case AssetKind.Unit:
                        case AssetKind.Critter:
                        case AssetKind.Building:
                            removed = TryRemoveObAtPoint(px, py, tileX, tileY);
                            break;
                    }
                }

                if (!removed)
                    removed = TryRemoveObAtPoint(px, py, tileX, tileY);

                if (!removed)
                    removed = TryRemoveItemAtTile(tileX, tileY);

                if (!removed)
                    removed = TryRemoveTreeAtTile(tileX, tileY);

                if (removed)
                {
                    // The unit entries are re-extracted before the overlays redraw, so hit-testing
                    // and drawing match the edited OB.
                    if (_currentMap != null)
                        _currentUnitEntries = ExtractUnitEntries(_currentMap);

                    RebuildAssetJumpIndex();
                    RenderTileOverlayOnly();
                    RenderUnitsOverlayOnly();
                    UpdateSelectedOverlay();
                    UpdateSelectedPanel();
                }
                else if (PropText != null)
                {
                    MapNote(MapFix166.Texts
                        ? $"Nothing to remove at tile {tileX},{tileY}."
                        : $"Edit mode: nothing to remove at tile {tileX},{tileY}. (Tip: Shift+RightClick shows tile debug.)");
                }
            }
            catch { }
        }

        /// <summary>
        /// Bits 11 to 15 of the tile's BG word hold the tree/extra id, and masking with
        /// BaseTileIdMask removes it while keeping the base tile. For example, the word 0x1805
        /// gives treeId 3. The word offset is (y*stride+x)*2, so tile (3,2) with stride 64 is at
        /// byte 262.
        /// </summary>
        private bool TryRemoveTreeAtTile(int tileX, int tileY)
        {
            try
            {
                if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey)) return false;
                var bg = _currentMap.BG;
                if (bg is null || bg.Length < 2) return false;

                int bgStride = GetBgStrideForCurrentMap();
                int offset = (tileY * bgStride + tileX) * 2;
                if (offset < 0 || offset + 2 > bg.Length) return false;

                ushort w = BinaryPrimitives.ReadUInt16LittleEndian(bg.AsSpan(offset, 2));
                int treeId = (w >> 11) & 0x1F;
                if (treeId == 0) return false; // no tree/extra at this tile

                ushort after = (ushort)(w & BaseTileIdMask);

                // The snapshot is taken before the BG write, so undo restores the tree.
                RecordUndoSnapshot(_currentMapKey);
                BinaryPrimitives.WriteUInt16LittleEndian(bg.AsSpan(offset, 2), after);
                _bgOverrides[_currentMapKey] = bg;
                ForgetRemovedWorkflowTarget(AssetKind.Tree, 0, tileX, tileY);
                MapNote(MapFix166.Texts
                    ? $"Removed {T166(TreeLabels.Get(treeId))} at tile {tileX},{tileY}."
                    : $"Removed tree/extra at tile {tileX},{tileY}.");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryRemoveItemAtTile(int tileX, int tileY) => TryRemoveItemAtTileSlot(tileX, tileY, null);

        /// <summary>
        /// Finds the item by walking the list from the GI head at 0xCE and matching the tile bytes
        /// at +1 and +2. If requiredOffset is set, only that node matches. Coordinates above 255
        /// cannot match these byte fields.
        /// </summary>
        private bool TryRemoveItemAtTileSlot(int tileX, int tileY, int? requiredOffset)
        {
            try
            {
                if (_currentMap == null || string.IsNullOrEmpty(_currentMapKey)) return false;
                var oi = _currentMap?.OI ?? _currentMapOi;
                if (oi is null || oi.Length < 32) return false;
                if (tileX > 255 || tileY > 255) return false;

                // Ground-item list heads live in GI, not inside the legacy OI payload. If the map
                // does not provide enough GI bytes yet, we cannot safely mutate the doubly-linked list.
                var gi = _currentMap?.GI;
                // The list head at 0xCE and the free head at 0xD2 need GI to be at least 214 bytes
                // long.
                if (gi is null || gi.Length < 0xD6) return false;

                int target = 0;
                byte removedItemId = 0;

                // This mutates live OI/GI state used by the executable.

                uint head = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(0xCE, 4));
                var seen = new HashSet<uint>();
                for (uint scan = head; scan != 0 && seen.Add(scan); scan = (uint)ReadOiNext(oi, (int)scan))
                {
                    int candidate = (int)scan;
                    if (!IsValidOiOffset(oi, candidate)) return false;
                    byte itemId = oi[candidate];
                    if (oi[candidate + 1] == (byte)tileX && oi[candidate + 2] == (byte)tileY &&
                        (!requiredOffset.HasValue || candidate == requiredOffset.Value))
                    {
                        target = candidate;
                        removedItemId = itemId;
                        break;
                    }
                }

                // Offset 0 ends the list, so it can never be a node, and a target of 0 means no
                // match was found.
                if (target == 0) return false;
                uint existingFree = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(0xD2, 4));
                if (MapFix166.RemovalFix && existingFree != 0 && !IsValidOiOffset(oi, (int)existingFree))
                    return false;

                RecordUndoSnapshot(_currentMapKey);

                // Free-list head word.
                uint oldFreeHead = BinaryPrimitives.ReadUInt32LittleEndian(gi.AsSpan(0xD2, 4));
                if (oldFreeHead != 0 && !IsValidOiOffset(oi, (int)oldFreeHead)) return false;
                int prev = ReadOiPrev(oi, target);
                int next = ReadOiNext(oi, target);

                // When the target was the head, the GI head word takes its successor. Otherwise
                // the predecessor's next link skips over it.
                if (prev == 0) BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(0xCE, 4), (uint)next);
                else WriteOiNext(oi, prev, next);
                if (next != 0) WriteOiPrev(oi, next, prev);

                // Clear the node's leading bytes, then splice it at the free-list head.
                for (int i = 0; i < 8; i++) oi[target + i] = 0;
                WriteOiPrev(oi, target, 0);
                WriteOiNext(oi, target, (int)oldFreeHead);
                // Like the OB pool, the freed node has no predecessor and is linked in front of
                // the old free head.
                if (oldFreeHead != 0) WriteOiPrev(oi, (int)oldFreeHead, target);
                BinaryPrimitives.WriteUInt32LittleEndian(gi.AsSpan(0xD2, 4), (uint)target);

                _oiOverrides[_currentMapKey] = oi;
                _giOverrides[_currentMapKey] = gi;
                _currentMapOi = oi;
                ClearItemTileFlag166(tileX, tileY);
                // The ground selection is dropped only when it refers to this exact node in the
                // same document generation and on the same map.
                if (_selectedGroundKind == AssetKind.Item && _selectedGroundOffset == target &&
                    _selectedGroundGeneration == _mapDocumentGeneration && _selectedGroundMapKey == _currentMapKey)
                {
                    _selectedGroundMap = null;
                    _selectedGroundKind = null;
                }
                ForgetRemovedWorkflowTarget(AssetKind.Item, target);

                MapNote(MapFix166.Texts
                    ? $"Removed {T166(GameNames.GetItemLabel(removedItemId))} at tile {tileX},{tileY}."
                    : $"Removed ground item 0x{removedItemId:X2} at tile {tileX},{tileY}.");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the units in EntityDrawOrder and skips any whose payload byte 87 exists and is not
        /// 0x02. A hit on the artwork always beats a tile hit. Once an artwork hit is found,
        /// non-artwork candidates are ignored. Among hits of the same kind the lowest score wins,
        /// and a tie goes to the unit that comes later in draw order.
        /// </summary>
        private UnitEntry FindBestUnitEntryAtPoint(double px, double py, int tileX, int tileY)
        {
            try
            {
                if (_currentUnitEntries == null || _currentUnitEntries.Count == 0) return null;
                UnitEntry best = null;
                double bestScore = double.MaxValue;
                bool bestIsSprite = false;

                foreach (var u in _currentUnitEntries.OrderBy(u => EntityDrawOrder(u.Id, u.Xpx, u.Ypx)))
                {
                    if (u.Payload != null && u.Payload.Length > 87 && u.Payload[87] != 0x02) continue;
                    bool isSpriteRange = u.Id >= 26 && u.Id <= 39;
                    bool spriteHit = TryHitUnitArtwork(u, px, py, out var score);
                    if (!spriteHit)
                    {
                        if (bestIsSprite) continue;
                        // When sprites are on, ids 26 to 39 are selectable only through an artwork
                        // hit, never by tile.
                        if (_useUnitSprites && isSpriteRange) continue;
                        int uTileX = u.Xpx / 32;
                        int uTileY = u.Ypx / 32;
                        if (uTileX != tileX || uTileY != tileY) continue;

                        // Without an artwork hit, score by distance to a point 8px into the unit.
                        double dx = px - (u.Xpx + 8);
                        double dy = py - (u.Ypx + 8);
                        // For example, a click at (100, 70) on a unit at (96, 64) scores 4² + 2² =
                        // 20.
                        score = dx * dx + dy * dy;
                    }

                    if ((spriteHit && !bestIsSprite) || (spriteHit == bestIsSprite && score <= bestScore))
                    {
                        bestScore = score;
                        best = u;
                        bestIsSprite = spriteHit;
                    }
                }
                return best;
            }
            catch { return null; }
        }

        private bool TryRemoveObAtPoint(double px, double py, int tileX, int tileY)
        {
            try
            {
                if (_currentMapOb == null || string.IsNullOrEmpty(_currentMapKey)) return false;

                var best = FindBestUnitEntryAtPoint(px, py, tileX, tileY);
                if (best == null) return false;

                var ob = _currentMapOb;
                int offset = FindObOffsetForEntry(best);
                // Dividing by 96 and multiplying back by 96 aligns the offset to a node boundary.
                // For example, offset 200 gives index 2 and start 192.
                int index = offset < 0 ? -1 : offset / 96;
                if (index < 0) return false;

                // The edit model is still intentionally simple, but removing a selected war asset
                // must be reversible while the user plays with placement.  Snapshot before the
                // delete itself; placement already creates under the same per-map undo contract.
                var documentUndo = MapFix166.RemovalFix ? GetUndoRedoState(_currentMapKey) : null;
                // The stacks are copied before RecordUndoSnapshot. If the unlink fails, restoring
                // them removes the snapshot, so a delete that did nothing leaves no undo entry.
                var undoBeforeDelete = documentUndo?.Undo.ToArray();
                var redoBeforeDelete = documentUndo?.Redo.ToArray();
                RecordUndoSnapshot(_currentMapKey);

                int start = index * 96;
                // The type byte is read here because TryReturnObNodeToFreePool clears the node.
                byte okType = ob[start];
                if (!TryReturnObNodeToFreePool(ob, start))
                {
                    if (documentUndo != null)
                    {
                        documentUndo.Undo.Clear();
                        documentUndo.Undo.AddRange(undoBeforeDelete!);
                        documentUndo.Redo.Clear();
                        documentUndo.Redo.AddRange(redoBeforeDelete!);
                        UpdateUndoRedoUi();
                    }
                    return false;
                }
                if (_selectedEntry != null && ReferenceEquals(_selectedEntry, best))
                    _selectedEntry = null;

                MapNote(MapFix166.Texts
                    ? $"Removed {T166(okType <= 13 ? GameNames.GetUnitLabel(okType) : okType <= 25 ? GameNames.GetCritterLabel(okType) : GameNames.GetBuildingLabelHex(okType))} at tile {tileX},{tileY}. Ctrl+Z restores it."
                    : $"Removed OB entity 0x{okType:X2} at tile {tileX},{tileY} (OB[{index}]).");
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void HandleMapClick(MouseButtonEventArgs e)
        {
            // The inspector draft must commit before any tool acts on the click. If the commit
            // fails, the click is ignored.
            if (!CommitInspectorDraft()) return;
            try
            {
                if (MapImage?.Source == null) return;

                var p = PointerOnMap167(e);
                double px = p.X;
                double py = p.Y;

                // Original G/f6edit right-click removal is the primary removal model. Keep the
                // selection/info UI intact; it can coexist with right-click deletion without
                // making left-click silently disguise a selection operation as a delete.
                if (_editMode && _eraseToolEnabled) { TryRemoveAssetAtClick(px, py); return; }
                // Placement takes the click when the selection tool is off and either edit mode is
                // on, or tile editing is on with a Tile asset active.
                if (!_assetSelectionToolEnabled && _activePlacementAsset.HasValue &&
                    (_editMode || (_editTiles && _activePlacementAsset.Value.Kind == AssetKind.Tile)))
                {
                    // An active placement tool owns the click.
                    TryPlaceAssetAtClick(px, py, false);
                    return;
                }

                int tileX = (int)(px / 32d);
                int tileY = (int)(py / 32d);

                // A click off the map, or with no map loaded, clears the selection.
                if (_currentMap == null || tileX < 0 || tileY < 0 || tileX >= _currentMapWidth || tileY >= _currentMapHeight)
                {
                    _selectedEntry = null;
                    UpdateSelectedOverlay();
                    UpdateSelectedPanel();
                    return;
                }

                // Prefer the ORIGINAL clipboard hit order: ground items before OB/sprites.
                // The draw layer can visually reorder a unit above an item, but clicking must
                // still return that visible ground item. Object priority would make it impossible
                // to select something sitting under a unit (or a critical item the engine wants kept).
                SelectClipboardObjectAt(px, py);
                // Only when nothing was selected does the status text describe a ground item or
                // tree instead.
                if (_selectedEntry == null)
                    TryDescribeNonObAssetAtTile(tileX, tileY);
                UpdateSelectedOverlay();
                UpdateSelectedPanel();
            }
            catch { }
        }

        /// <summary>
        /// Checks the ground item first and the tree second, writing the first match to PropText. A
        /// tile with neither leaves the text unchanged.
        /// </summary>
        private void TryDescribeNonObAssetAtTile(int tileX, int tileY)
        {
            try
            {
                if (_currentMap == null || _currentMapWidth <= 0 || _currentMapHeight <= 0) return;
                if (tileX < 0 || tileY < 0 || tileX >= _currentMapWidth || tileY >= _currentMapHeight) return;

                byte itemId;
                if (TryGetItemAtTile(tileX, tileY, out itemId))
                {
                    if (PropText != null)
                        PropText.Text = $"Ground item: {GameNames.GetItemLabel(itemId)} (0x{itemId:X2}) at tile {tileX},{tileY}.";
                    return;
                }

                int treeId = (_currentMap.GetBg(tileX, tileY) >> 11) & 0x1F;
                if (treeId > 0 && PropText != null)
                    PropText.Text = $"Tree/extra: {TreeLabels.Get(treeId)} (id {treeId}) at tile {tileX},{tileY}.";
            }
            catch { }
        }
        /// <summary>
        /// Scans the OI slots directly instead of walking the list. Slot 0 is skipped, and slots
        /// with type 0 are skipped too, which covers items freed by TryRemoveItemAtTileSlot because
        /// it zeroes their leading bytes. The first slot that matches the tile wins.
        /// </summary>
        private bool TryGetItemAtTile(int tileX, int tileY, out byte itemId)
        {
            itemId = 0;
            try
            {
                var oi = _currentMap?.OI ?? _currentMapOi;
                if (oi == null || oi.Length < 32) return false;
                if (tileX > 255 || tileY > 255) return false;

                int entryCount = oi.Length / OiEntrySize;
                for (int i = 1; i < entryCount; i++)
                {
                    int offset = i * OiEntrySize;
                    if (offset + OiEntrySize > oi.Length) break;

                    byte type = oi[offset];
                    if (type == 0) continue;
                    if (oi[offset + 1] != (byte)tileX || oi[offset + 2] != (byte)tileY) continue;

                    itemId = type;
                    return true;
                }
            }
            catch { }
            return false;
        }

        private void MapImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A pending paste takes the release first, using floor division so the tile is taken
            // from the pointer position.
            if (_clipboardPastePending)
            {
                var p = PointerOnMap167(e);
                PasteMapClipboardAt((int)Math.Floor(p.X / 32d), (int)Math.Floor(p.Y / 32d));
                e.Handled = true;
                return;
            }
            if (StartMouseUp(e)) { e.Handled = true; return; }
            if (PickTerrainFromMap(e)) { e.Handled = true; return; }
            // The ORIGINAL viewer camera is not an editor ghost overlay or an asset-placement tool.
            // Keep it segregated: never commit OB/AB/FB/CB/MB assets while moving the overlay.
            if (_cameraViewVisible)
            {
                if (_cameraDragActive) { EndCameraDrag(); e.Handled = true; return; }
                e.Handled = true;
                return;
            }
            if (_cameraDragActive) { EndCameraDrag(); e.Handled = true; return; }
            // A completed asset selection ends handling without setting e.Handled.
            if (_editMode && !_editTiles && _assetSelectionToolEnabled && FinalizeAssetSelectionFromMouseUp(e)) return;
            if (_editTiles)
            {
                if (AutoTileMouseUp(e))
                {
                    e.Handled = true;
                    return;
                }
                if (_tileBrushDragActive) { BrushPaintAt(e.GetPosition(MapImage)); EndTileBrush(); e.Handled = true; return; }
                // A completed tile selection can open a pending terrain shape.
                if (FinalizeTileSelectionFromMouseUp(e)) { TryOpenPendingTerrainShape(); return; }
            }
            if (_editMode && _eraseDragActive) { EraseAt(e.GetPosition(MapImage)); EndEraser(); e.Handled = true; return; }
            if (_editMode && !_editTiles && _assetBrushDragActive) { BrushPlaceAt(e.GetPosition(MapImage)); EndAssetBrush(); e.Handled = true; return; }
            // Only a release that no earlier handler consumed becomes a select, place or erase
            // click.
            HandleMapClick(e);
        }
    }
}
