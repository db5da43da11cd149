/*
 * Holds one tribe's start point together with the counted and distance figures measured around it,
 * as an immutable value record.
 */
namespace JurassicWar.Core.Maps;

public sealed record FairnessRow166(int Tribe, MapPoint Start, int Area, int Wildlife, int Trees, int Items, int NearestFood, int NearestEnemy);
