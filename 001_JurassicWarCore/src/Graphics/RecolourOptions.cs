/*
 * Holds the settings for one recolour: either a hue, saturation and brightness shift, or a pair of
 * palette ramps given by their end indices. Problem returns the first message that applies, or
 * null when the settings can be used.
 */
namespace JurassicWar.Core.Graphics;


public sealed record RecolourOptions(
    RecolourMode Mode,
    int Hue = 0,
    int Saturation = 0,
    int Brightness = 0,
    int SourceFrom = 2,
    int SourceTo = 2,
    int TargetFrom = 2,
    int TargetTo = 2)
{
    public int[] SourceRamp => TribeRecolour.Run(SourceFrom, SourceTo);
    public int[] TargetRamp => TribeRecolour.Run(TargetFrom, TargetTo);

    public string? Problem()
    {
        // A hue shift returns here, so the ramp fields are not checked in that mode.
        if (Mode == RecolourMode.HueShift)
            return Hue is < -180 or > 180 || Saturation is < -100 or > 100 || Brightness is < -100 or > 100
                ? "Use a hue shift of -180 to 180 degrees and saturation and brightness changes of -100 to 100 percent." : null;
        // End indices are checked first, so the ramps below are built only from indices 0-255.
        foreach (var index in new[] { SourceFrom, SourceTo, TargetFrom, TargetTo })
            if (index is < 0 or > 255) return "Ramps are palette indices 0-255.";
        foreach (var index in SourceRamp.Concat(TargetRamp))
            if (TribeRecolour.Protected(index)) return "Ramps cannot include index 0 (transparent), 1 (shadow) or 192-195 (team colour).";
        return null;
    }
}
