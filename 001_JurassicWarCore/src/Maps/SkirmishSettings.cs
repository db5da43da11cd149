/*
 * Decodes a six-byte skirmish descriptor into a Setup, or null when the bytes cannot describe a
 * valid game. Bytes gathers those six bytes from fixed offsets of a larger game-info block, and
 * InvalidForGame feeds them to Decode with the tribe read from that block. Decode takes one of two
 * layouts, chosen by the top bit of the first byte: a packed mixed-radix number or plain per-field
 * bytes. Both layouts end in Valid, which checks ranges and requires the slot table to be a
 * permutation.
 */
namespace JurassicWar.Core.Maps;

public static class SkirmishSettings
{
    private const ulong ObserverCode = 306432000000UL;
    private const ulong CustomCode = 400000000000UL;

    public static byte[] Bytes(ReadOnlySpan<byte> gi) => [
        gi[178], gi[179], gi[180], gi[181], gi[188], gi[189]
    ];
    /// <summary>
    /// Only blocks of at least 190 bytes with byte 187 equal to 2 are checked; the tribe is the
    /// little-endian 16-bit value at offsets 182–183.
    /// </summary>
    public static bool InvalidForGame(ReadOnlySpan<byte> gi) => gi.Length >= 190 && gi[187] == 2 &&
        Decode(Bytes(gi), gi[182] | gi[183] << 8) is null;
    public static Setup? Decode(ReadOnlySpan<byte> input, int tribe)
    {
        if (input.Length < 6 || tribe is < 0 or >= 8) return null;
        int map, units, food, bannedAi = input[4], customMap = 0;
        bool randomAi = false, observer = false, hinted = false;
        int[] slots = [0, 1, 2, 3, 4, 5, 6, 7];
        if ((input[0] & 0x80) != 0)
        {
            // Byte 4 is the AI mask, but in the packed form the player's own bit is a separate
            // flag and is cleared from the mask.
            hinted = (input[4] & 1 << tribe) != 0;
            bannedAi &= ~(1 << tribe);
            // The packed value has 39 bits: the low 7 bits of byte 0, then bytes 1–3 and 5, each 8
            // bits wide.
            ulong code = (ulong)(input[0] & 0x7f) | (ulong)input[1] << 7 | (ulong)input[2] << 15 |
                (ulong)input[3] << 23 | (ulong)input[5] << 31;
            if (code >= CustomCode)
            {
                code -= CustomCode;
                // Custom-map layout, lowest digit first: observer bit, a 16-bit map number, units
                // in base 19 (2–20), and the remainder as food.
                observer = (code & 1) != 0;
                code >>= 1;
                customMap = (int)(code % 65_536);
                code /= 65_536;
                map = 0;
                units = (int)(code % 19) + 2;
                ulong customFood = code / 19;
                // Map number 0 is rejected here, and food values that do not fit an int are also
                // rejected.
                if (customMap == 0 || customFood > int.MaxValue) return null;
                food = (int)customFood;
                Setup custom = new(map, tribe, bannedAi, units, food, slots, false, observer, hinted, customMap);
                return Valid(custom) ? custom : null;
            }
            // In the standard layout, values at or above ObserverCode carry the observer flag.
            if (code >= ObserverCode) { code -= ObserverCode; observer = true; }
            randomAi = (code & 1) != 0;
            code >>= 1;
            // 40,320 is 8!, so this digit is a Lehmer code that selects one of the orderings of
            // the eight slots.
            uint lehmer = (uint)(code % 40_320);
            code /= 40_320;
            map = (int)(code % 20);
            code /= 20;
            units = (int)(code % 19) + 2;
            ulong remainingFood = code / 19;
            if (remainingFood > int.MaxValue) return null;
            food = (int)remainingFood;
            int[] digits = new int[8];
            // Splits the code in the factorial number system. For example, a code of 1 gives
            // digits 0,0,0,0,0,0,1,0, and the slots become 0,1,2,3,4,5,7,6.
            for (int i = 8; i > 0; i--)
            {
                digits[i - 1] = (int)(lehmer % (uint)(9 - i));
                lehmer /= (uint)(9 - i);
            }
            List<int> remaining = [0, 1, 2, 3, 4, 5, 6, 7];
            for (int i = 0; i < 8; i++)
            {
                slots[i] = remaining[digits[i]];
                remaining.RemoveAt(digits[i]);
            }
        }
        else
        {
            map = input[0];
            units = input[1];
            food = input[2] | input[3] << 8;
            // Byte 5 is either 167, meaning the player keeps its own slot, or a value from 176 to
            // 183, whose low three bits name the slot to swap with.
            if (input[5] is not 167 and not (>= 176 and <= 183)) return null;
            int playerAi = input[5] == 167 ? tribe : input[5] & 7;
            // A swap target whose bit is set in the AI mask is rejected.
            if ((bannedAi & 1 << playerAi) != 0) return null;
            slots[tribe] = playerAi;
            slots[playerAi] = tribe;
        }
        Setup result = new(map, tribe, bannedAi, units, food, slots, randomAi, observer, hinted, customMap);
        return Valid(result) ? result : null;
    }
    private static bool Valid(Setup s)
    {
        // The AI mask must be non-empty and must exclude the player's tribe.
        if (s.Map >= 20 || s.Tribe >= 8 || s.AiMask is 0 or > 255 || (s.AiMask & 1 << s.Tribe) != 0 ||
            s.Units is < 2 or > 20 || s.Food > 9999) return false;
        // Observer games are valid only with 5 units and 1000 food.
        if (s.Observer && (s.Units != 5 || s.Food != 1000)) return false;
        if (s.CustomMap > 65_535 || s.CustomMap != 0 && s.RandomAi) return false;
        int seen = 0;
        for (int i = 0; i < 8; i++)
        {
            // A bitmask of the slots already seen rejects duplicates, so the eight entries must
            // form a permutation of 0–7.
            if (s.Slots[i] >= 8 || (seen & 1 << s.Slots[i]) != 0) return false;
            seen |= 1 << s.Slots[i];
            // Custom maps require the identity slot order.
            if (s.CustomMap != 0 && s.Slots[i] != i) return false;
        }
        return true;
    }
    public sealed record Setup(int Map, int Tribe, int AiMask, int Units, int Food, int[] Slots, bool RandomAi, bool Observer, bool Events, int CustomMap);
}
