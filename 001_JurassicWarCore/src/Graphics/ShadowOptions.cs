namespace JurassicWar.Core.Graphics;

/// <summary>Parameters for shadow generation.</summary>
public sealed record ShadowOptions(
    int AngleDegrees = 135,
    int LengthPercent = 60,
    int SkewPercent = 0,
    int OffsetX = 0,
    int OffsetY = 0,
    bool ReplaceExisting = true,
    bool Grow = false);
