namespace JurassicWar.Core.Maps;

/// <summary>
/// Spell effects as pack templates: the spell with bit b is template 49 + its index in Bits. Bits
/// 0–5 are the base actions every unit has (WorldRules starts each mask with them), so the
/// spells are bits 6–31.
/// </summary>
public static class SpellAnimationCatalog
{
    public const int FirstTemplate = 49;

    public static readonly int[] Bits = [.. Enumerable.Range(6, 26)];

    public static bool IsTemplate(int template) => template >= FirstTemplate && template < FirstTemplate + Bits.Length;

    public static int Template(int bit)
    {
        int index = Array.IndexOf(Bits, bit);
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(bit), "Bits 0–5 are base actions, not spells.");
        return FirstTemplate + index;
    }

    /// <summary>
    /// The retail sprites of a spell's effect. No code or file the editor reads shows where the
    /// sheet keeps them, so none are known; callers then show the effect as having no original art.
    /// </summary>
    public static int[] OriginalSprites(int bit) => [];
}
