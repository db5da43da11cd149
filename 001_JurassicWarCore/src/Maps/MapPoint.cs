namespace JurassicWar.Core.Maps;

/// <summary>A map cell (tile coordinates); value equality so it can key sets and dictionaries.</summary>
public readonly record struct MapPoint(int X, int Y);
