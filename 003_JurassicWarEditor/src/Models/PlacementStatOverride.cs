/*
 * Immutable record holding five byte stats and a ushort Food.
 */
namespace JurassicWar.Editor.Models;

public sealed record PlacementStatOverride(byte HP, byte MP, byte OP, byte DP, byte VP, ushort Food);
