/*
 * Mutable holder for a rectangular map piece: a name, tileset number, size, terrain as ushort
 * values and a list of stamp items.
 */
namespace JurassicWar.Editor;
using System;
using System.Collections.Generic;

public sealed class MapPrefab166
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Tileset { get; set; }
    public string Name { get; set; } = "Prefab";
    public ushort[] Terrain { get; set; } = Array.Empty<ushort>();
    public List<MapStampItem> Items { get; set; } = new List<MapStampItem>();
}
