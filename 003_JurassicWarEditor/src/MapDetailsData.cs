/*
 * Immutable snapshot of a map's editable details, which the details dialog copies with its
 * changes.
 */
namespace JurassicWar.Editor;
using System.Collections.Generic;
using JurassicWar.Core.Maps;

public sealed record MapDetailsData(string Name, string Author, string Description, int Width, int Height,
    int Terrain, int CameraX, int CameraY, IReadOnlyList<FoodRow> Food);
