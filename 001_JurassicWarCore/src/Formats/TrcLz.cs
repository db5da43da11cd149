/*
 * Decodes a bit stream into exactly expectedSize bytes using a 4096-byte circular dictionary that
 * starts zeroed. Bits are read most significant first. Each token is a flag bit followed by either
 * an 8-bit literal or a 5-bit length and 12-bit dictionary position. Decoded bytes are appended to
 * the dictionary at a wrapping insert position.
 */
namespace JurassicWar.Core.Formats;

/// <summary>
/// Dictionary-based LZ decompressor for packed TRC entries.
/// </summary>
internal static class TrcLz
{
    private const int DictSize = 4096;
    private const int MaxEntrySize = 32;

    public static byte[] Decompress(byte[] src, int expectedSize)
    {
        if (expectedSize <= 0)
            return Array.Empty<byte>();

        var dst = new byte[expectedSize];
        int dstPos = 0;
        var dict = new byte[DictSize];
        var tempBuf = new byte[MaxEntrySize];
        int dictInsert = 0;
        int bitpos = 0;
        int packedSizeBits = src.Length * 8;

        int ReadBit()
        {
            if (bitpos >= packedSizeBits)
                return -1;
            // Shifting left by the bit's position in its byte moves that bit to bit 7, so stream
            // bit 0 is the top bit of src[0].
            byte b = (byte)((src[bitpos >> 3] << (bitpos & 7)) & 0xFF);
            bitpos++;
            return (b & 0x80) != 0 ? 1 : 0;
        }

        int ReadBits(int n)
        {
            int val = 0;
            for (int i = 0; i < n; i++)
            {
                int b = ReadBit();
                if (b < 0)
                    return -1;
                val = (val << 1) | b;
            }
            return val;
        }

        while (dstPos < expectedSize && bitpos < packedSizeBits)
        {
            int flag = ReadBit();
            if (flag < 0)
                break;

            if (flag != 0)
            {
                // Example: bits 1, 00011, 000000000100 copy three bytes from dictionary positions
                // 4, 5 and 6.
                int seqLen = ReadBits(5);
                if (bitpos >= packedSizeBits)
                    break;
                int dictIdx = ReadBits(12);
                if (seqLen < 0 || dictIdx < 0)
                    break;

                // Bytes come from the dictionary as it stood before this token, since insertion
                // happens only after the copy.
                for (int i = 0; i < seqLen && dstPos < expectedSize; i++)
                {
                    byte bt = dict[dictIdx & (DictSize - 1)];
                    dst[dstPos++] = bt;
                    if (i < MaxEntrySize)
                        tempBuf[i] = bt;
                    dictIdx = (dictIdx + 1) & (DictSize - 1);
                }

                // Copies of the maximum length 31 are not fed back into the dictionary.
                if (seqLen < 31)
                {
                    for (int i = 0; i < seqLen; i++)
                    {
                        dict[dictInsert] = i < MaxEntrySize ? tempBuf[i] : (byte)0;
                        dictInsert = (dictInsert + 1) & (DictSize - 1);
                    }
                }
            }
            else
            {
                int lit = ReadBits(8);
                if (lit < 0)
                    break;
                byte bt = (byte)lit;
                dst[dstPos++] = bt;
                // Each literal also enters the dictionary, so later copies can refer to it.
                dict[dictInsert] = bt;
                dictInsert = (dictInsert + 1) & (DictSize - 1);
            }
        }

        // Running out of bits before the output is full is reported as truncation.
        if (dstPos != expectedSize)
            throw new InvalidDataException($"Truncated TRC compression: expected {expectedSize} bytes, decoded {dstPos}.");

        return dst;
    }
}
