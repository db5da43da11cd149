/*
 * Holds data switches read once from the environment, each on unless set to "0", and uses ShaCase
 * to normalise picture names.
 */
using System;
using System.Linq;

namespace JurassicWar.Core.Maps;

/// <summary>Data behaviour.</summary>
public static class Fix173EdData
{
    private static bool Read(string name) =>
        Environment.GetEnvironmentVariable(name) != "0";

    public static bool CoopBundle { get; private set; } = Read("JW_EDITOR_COOP_BUNDLE");
    public static bool ShaCase { get; private set; } = Read("JW_EDITOR_SHA_CASE");
    public static bool OverlayPrune { get; private set; } = Read("JW_EDITOR_OVERLAY_PRUNE");

    public static bool FilmPlace { get; private set; } = Read("JW_EDITOR_FILM_PLACE");

    public static bool RecoveryFilms { get; private set; } = Read("JW_EDITOR_RECOVERY_FILMS");

    /// <summary>A 64-digit hexadecimal value with upper-case digits, lower-cased
    /// while ShaCase is on; any other value is returned unchanged.</summary>
    public static string PictureName(string value)
    {
        // A 64-character hex name that contains "AB" is lower-cased. A name with no capital A to
        // F, any non-hex character or another length is returned unchanged, and so is null.
        if (!ShaCase || value is null || value.Length != 64 ||
            !value.Any(c => c is >= 'A' and <= 'F') || !value.All(Uri.IsHexDigit))
            return value;
        return value.ToLowerInvariant();
    }
}
