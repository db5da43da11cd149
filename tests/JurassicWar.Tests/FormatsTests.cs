/*
 * Builds small TRC archives, TRS sprite sheets and TRW sound banks byte by byte, then checks their
 * readers and writers for round trips, defaults and refusals of damaged layouts. It also covers
 * the zip document writer, content hashing, the JSON metadata token budget and atomic file writes.
 * The Bytes, Bits and Trc helpers produce the inputs. PackedArchive patches a built archive by
 * hand because the builder refuses packed entries. xUnit creates a new instance for each test, so
 * each test gets its own temporary folder, which Dispose deletes with its contents.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JurassicWar.Core.Formats;
using static JurassicWar.Core.Formats.TrcArchiveWriter;

namespace JurassicWar.Tests;

public sealed class FormatsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("jw-formats-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    internal static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        // The writer is disposed first so that all its output is flushed. MemoryStream.ToArray
        // still works after the writer has closed the stream.
        using (var w = new BinaryWriter(ms)) write(w);
        return ms.ToArray();
    }

    // Packs a string of '0'/'1' most significant bit first, as TrcLz reads it.
    private static byte[] Bits(string bits)
    {
        bits = bits.Replace(" ", "");
        // Bits round up to whole bytes, with zero padding at the end: Abab's 36 bits take 5 bytes.
        var result = new byte[(bits.Length + 7) / 8];
        // Bit i goes into byte i / 8 under mask 0x80 >> (i % 8), so the first character becomes
        // the top bit. A lone "1" gives 0x80.
        for (int i = 0; i < bits.Length; i++) if (bits[i] == '1') result[i >> 3] |= (byte)(0x80 >> (i & 7));
        return result;
    }

    /// <summary>
    /// Every entry is built stored, with pack flag 0.
    /// </summary>
    private static byte[] Trc(params (string Name, byte[] Bytes)[] entries) =>
        BuildArchive(entries.Select(e => new TrcEntryData(e.Name, e.Bytes, 0)).ToList());

    private static byte[] Read(TrcArchive a, int i) => a.ReadEntryBytes(a.Entries[i]);

    // 'A', 'B', then a 2-byte run from dictionary index 0: "ABAB".
    private static readonly byte[] Abab = Bits("0 01000001  0 01000010  1 00010 000000000000");

    // An archive with a stored entry "S" and an entry "P" packed with TrcLz, patched by hand.
    private static byte[] PackedArchive()
    {
        var bytes = Trc(("S", [1]), ("P", Abab));
        // The header and each directory record are 32 bytes, so the second record, for P, starts
        // at 64. Byte 16 gets the unpacked length 4, byte 24 the checksum of the unpacked ABAB,
        // and byte 26 the pack flag 1. The payload itself stays the packed bits.
        int record = 32 + 32;
        BitConverter.TryWriteBytes(bytes.AsSpan(record + 16), 4u);
        BitConverter.TryWriteBytes(bytes.AsSpan(record + 24), CalcChecksum("ABAB"u8.ToArray()));
        bytes[record + 26] = 1;
        return bytes;
    }

    [Fact]
    public void TrcArchiveReadsBackBuiltEntries()
    {
        var a = new TrcArchive(Trc(("A.BIN", [1, 2, 3]), ("B.BIN", [9])));
        Assert.Equal(["A.BIN", "B.BIN"], a.Entries.Select(e => e.Name));
        Assert.Equal([1, 2, 3], Read(a, 0));
        Assert.Equal([9], Read(a, 1));
    }

    [Fact]
    public void TrcReplaceEntriesChangesOnlyTheNamedEntry()
    {
        var bytes = Trc(("A", [1, 2]), ("B", [3]), ("A", [4]));
        var a = new TrcArchive(bytes);
        // A#2 replaces only the last of the two A entries, leaving the first A and B as they were.
        var one = new TrcArchive(ReplaceEntries(a, new() { ["A#2"] = [7, 7, 7] }));
        Assert.Equal([[1, 2], [3], [7, 7, 7]], Enumerable.Range(0, 3).Select(i => Read(one, i)));
        // A bare name matches every entry of that name.
        var all = new TrcArchive(ReplaceEntries(a, new() { ["A"] = [5] }));
        Assert.Equal([[5], [3], [5]], Enumerable.Range(0, 3).Select(i => Read(all, i)));
        // An entry's own content changes nothing.
        Assert.Equal(bytes, ReplaceEntries(a, new() { ["B"] = [3] }));
    }

    [Fact]
    public void TrcReplaceEntriesKeepsAPackedEntryPacked()
    {
        var a = new TrcArchive(PackedArchive());
        Assert.Equal("ABAB"u8.ToArray(), Read(a, 1));
        // Replacing the stored entry rebuilds the archive, and the packed entry must come across
        // with its flag and bytes so that it still expands to ABAB.
        var b = new TrcArchive(ReplaceEntries(a, new() { ["S"] = [2, 2] }));
        Assert.Equal([2, 2], Read(b, 0));
        Assert.Equal((byte)1, b.Entries[1].PackFlag);
        Assert.Equal("ABAB"u8.ToArray(), Read(b, 1));
    }

    [Fact]
    public void TrcArchiveRefusesADamagedChecksum()
    {
        var bytes = Trc(("A", [1, 2, 3]));
        // Flipping a bit in the last payload byte still lets the directory load. The mismatch only
        // shows when the entry is read and checked.
        bytes[^1] ^= 0x40;
        var a = new TrcArchive(bytes);
        Assert.Throws<InvalidDataException>(() => Read(a, 0));
    }

    [Fact]
    public void TrcArchiveRefusesBadHeadersAndRecords()
    {
        var good = Trc(("A", [1, 2, 3]));
        byte[] With(int at, byte value) { var b = (byte[])good.Clone(); b[at] = value; return b; }
        Assert.Throws<InvalidDataException>(() => new TrcArchive(With(3, 0)));            // magic
        // Data start 32 falls inside the 64 bytes taken by the header and the one record. Pack
        // flag 2 is outside the 0 and 1 used here. Dropping the last byte leaves the entry running
        // past the end.
        Assert.Throws<InvalidDataException>(() => new TrcArchive(With(12, 32)));          // data start inside the directory
        Assert.Throws<InvalidDataException>(() => new TrcArchive(With(32 + 26, 2)));      // pack flag
        Assert.Throws<InvalidDataException>(() => new TrcArchive(good[..^1]));            // entry past the end
        // The builder refuses an entry marked packed. The expected 0x0200 is 512, the sum 255 +
        // 255 + 2 of the three bytes.
        Assert.Throws<ArgumentException>(() => BuildArchive([new("A", [1], 1)]));
        Assert.Equal(0x0200, CalcChecksum([0xFF, 0xFF, 0x02]));
    }

    /// <summary>
    /// Each item starts with a flag bit, as the Abab bits show. A 0 is followed by an 8-bit
    /// literal, and a 1 by a 5-bit length and a 12-bit dictionary index.
    /// </summary>
    [Fact]
    public void TrcLzDecompressesLiteralsAndDictionaryRuns() =>
        Assert.Equal("ABAB"u8.ToArray(), TrcLz.Decompress(Abab, 4));

    [Fact]
    public void TrcLzDictionaryRulesAndShortInput()
    {
        // 'A'; a run of 3 from index 0 reads the dictionary as it was before the run (A, 0, 0);
        // a 31-byte run (A, A, zeros) is copied but not added, so 'C' lands at index 4 and the
        // last run of 2 from there gives 'C' and a zero.
        var src = Bits("0 01000001  1 00011 000000000000  1 11111 000000000000  0 01000011  1 00010 000000000100");
        // Output positions: 0 is A, 1 to 3 come from the first run, 4 to 34 from the 31-byte run,
        // 35 is C, and 36 to 37 come from the last run. Every other byte stays zero.
        var expected = new byte[1 + 3 + 31 + 1 + 2];
        expected[0] = expected[1] = expected[4] = expected[5] = (byte)'A';
        expected[35] = expected[36] = (byte)'C';
        Assert.Equal(expected, TrcLz.Decompress(src, expected.Length));
        // Empty input asked for 0 bytes gives an empty result. Asking Abab for 5 bytes runs out of
        // bits and throws.
        Assert.Empty(TrcLz.Decompress([], 0));
        Assert.Throws<InvalidDataException>(() => TrcLz.Decompress(Abab, 5));
    }

    // One 2x2 sprite with signed offsets; data start 48.
    private static byte[] Trs(int dataStart = 48, uint offset = 0) => Bytes(w =>
    {
        // The magic, two ints, the data start and 16 zero bytes make a 32-byte header. One 16-byte
        // sprite record (offset, 2x2 size, offsets -3 and 4, and an int) brings the default data
        // start to 48. Four pixel bytes follow, for 52 bytes in all.
        w.Write("TRS\x1A"u8); w.Write(0); w.Write(1); w.Write(dataStart); w.Write(new byte[16]);
        w.Write(offset); w.Write((ushort)2); w.Write((ushort)2); w.Write((short)-3); w.Write((short)4); w.Write(0);
        w.Write(new byte[4]);
    });

    [Fact]
    public void TrsSheetWritesAndReadsIndexedPixels()
    {
        // The record's offset 0 counts from the data start, so the sprite reads back at absolute
        // 48. It sits at index 1, and index 0 has no pixels.
        var sheet = new TrsSheet(Trs());
        sheet.SetIndexedPixels(1, [1, 2, 3, 4]);
        var again = new TrsSheet(sheet.GetBytes());
        Assert.Equal([1, 2, 3, 4], again.GetIndexedPixels(1));
        Assert.Equal(new TrsSheet.Sprite(48, 2, 2, -3, 4, 0, 0), again.Sprites[1]);
        Assert.Empty(again.GetIndexedPixels(0));
    }

    [Fact]
    public void TrsSheetRefusesBadLayoutAndWrongPixelCount()
    {
        // Data start 40 lies inside the record that ends at 48. Offset 1 would need bytes 49 to 52
        // of a 52-byte sheet. A 2x2 sprite takes exactly four pixels, so three are refused.
        Assert.Throws<ArgumentException>(() => new TrsSheet(Trs(dataStart: 40)));
        Assert.Throws<ArgumentException>(() => new TrsSheet(Trs(offset: 1)));
        Assert.Throws<ArgumentException>(() => new TrsSheet(Trs()).SetIndexedPixels(1, [1, 2, 3]));
    }

    // Two entries: 16-bit stereo 22050 Hz, and one whose zero channels, 12 bits and zero rate fall back.
    private static byte[] Trw(int dataBase = 64, uint secondSize = 2) => Bytes(w =>
    {
        // The 32-byte header and two 16-byte entries end at 64, the default data base. Each entry
        // holds an offset, a size, channels, bits in the high 16 bits with the rate below them,
        // and a trailing ushort. Six data bytes follow, for 70 in all.
        w.Write("TRW\x1A"u8); w.Write(2); w.Write(0); w.Write(dataBase); w.Write(new byte[16]);
        w.Write(0u); w.Write(4u); w.Write((ushort)2); w.Write((16u << 16) | 22050); w.Write((ushort)0);
        w.Write(4u); w.Write(secondSize); w.Write((ushort)0); w.Write(12u << 16); w.Write((ushort)7);
        w.Write(new byte[] { 10, 11, 12, 13, 20, 21 });
    });

    [Fact]
    public void TrwBankGivesPcmAndWrapsItAsWav()
    {
        var bank = new TrwBank(Trw());
        // Entry offsets count from the data base, so 0 becomes 64.
        Assert.Equal(new TrwBank.Entry(64, 4, 2, 16, 22050, 0), bank.Entries[0]);
        var pcm = bank.GetPcm(0);
        Assert.Equal([10, 11, 12, 13], pcm);
        var wav = TrwBank.WrapPcmToWav(pcm, 2, 22050, 16);
        var expected = Bytes(w =>
        {
            // The RIFF size 40 is 36 plus the 4 data bytes. The byte rate 88200 is 22050 × 2
            // channels × 2 bytes, and the block align is 4.
            w.Write("RIFF"u8); w.Write(40); w.Write("WAVEfmt "u8); w.Write(16); w.Write((ushort)1); w.Write((ushort)2);
            w.Write(22050); w.Write(88200); w.Write((ushort)4); w.Write((ushort)16); w.Write("data"u8); w.Write(4);
            w.Write(pcm);
        });
        Assert.Equal(expected, wav);
    }

    [Fact]
    public void TrwBankDefaultsAndRefusals()
    {
        // The second entry's offset 4 becomes 68, and its zero channels, 12 bits and zero rate
        // fall back to 1, 8 and 11025. A data base of 60 overlaps the entry table. A size of 3
        // would run from 68 to 71, past the end of the 70-byte bank.
        Assert.Equal(new TrwBank.Entry(68, 2, 1, 8, 11025, 7), new TrwBank(Trw()).Entries[1]);
        Assert.Throws<InvalidDataException>(() => new TrwBank(Trw(dataBase: 60)));
        Assert.Throws<InvalidDataException>(() => new TrwBank(Trw(secondSize: 3)));
        // A negative index and a 24-bit depth are both out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TrwBank(Trw()).GetPcm(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => TrwBank.WrapPcmToWav([0], 1, 8000, 24));
    }

    private string Zip(params (string Name, string Text)[] entries)
    {
        // Each call writes a new, uniquely named zip inside the test's folder.
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            using var s = zip.CreateEntry(name).Open();
            s.Write(Encoding.UTF8.GetBytes(text));
        }
        return path;
    }

    private static Dictionary<string, string> Entries(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Maps each entry's full path to its text, so the assertions compare whole archives.
        return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
    }

    [Fact]
    public void ZipDocumentWriterReplacesTheDocumentAndKeepsTheRest()
    {
        var source = Zip(("a/doc.xml", "old"), ("img.txt", "x"));
        var destination = Path.Combine(_dir, "out.zip");
        // The lookup ignores case and folder, so DOC.XML finds a/doc.xml, which keeps its path.
        // The other entries are copied unchanged.
        ZipDocumentWriter.Replace(source, destination, "DOC.XML", "new"u8.ToArray());
        Assert.Equal(new Dictionary<string, string> { ["a/doc.xml"] = "new", ["img.txt"] = "x" }, Entries(destination));
    }

    [Fact]
    public void ZipDocumentWriterAddsAMissingDocumentAndRefusesAnAmbiguousOne()
    {
        var destination = Path.Combine(_dir, "out.zip");
        // A missing document is added at the root under the given name.
        ZipDocumentWriter.Replace(Zip(("img.txt", "x")), destination, "doc.xml", "new"u8.ToArray());
        Assert.Equal(new Dictionary<string, string> { ["img.txt"] = "x", ["doc.xml"] = "new" }, Entries(destination));
        var twice = Zip(("a/doc.xml", "1"), ("b/doc.xml", "2"));
        // Two matches throw, and the destination keeps the content written by the previous call.
        Assert.Throws<InvalidDataException>(() => ZipDocumentWriter.Replace(twice, destination, "doc.xml", [0]));
        Assert.Equal("new", Entries(destination)["doc.xml"]);
    }

    [Fact]
    public void ContentFileIdentityHashesAndNamesUnreadableFiles()
    {
        var path = Path.Combine(_dir, "a.bin");
        File.WriteAllBytes(path, [1, 2, 3]);
        // The identity is the upper-case hex SHA-256 of the bytes. An empty path reads as missing,
        // and a failed read names its exception type, as for a missing file or a folder.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })), ContentFileIdentity.Read(path));
        Assert.Equal("missing", ContentFileIdentity.Read(""));
        Assert.Equal("unavailable:FileNotFoundException", ContentFileIdentity.Read(Path.Combine(_dir, "none")));
        Assert.Equal("unavailable:UnauthorizedAccessException", ContentFileIdentity.Read(_dir));
    }

    [Fact]
    public void JsonMetadataBudgetNamesTheLargestPartsOverTheLimit()
    {
        var json = """{"map":{"tiles":[1,2,3,4,5,6,7,8]},"x":1}"""u8.ToArray();
        // The limit is inclusive: 15 passes and 14 fails. One count per value and per property
        // name gives 15 (root, map, its object, tiles, the array, eight numbers, x and 1), with 10
        // for tiles and 2 for x. The message lists the largest parts first.
        JsonMetadataBudget.Validate(json, 15, "Map");
        var e = Assert.Throws<InvalidDataException>(() => JsonMetadataBudget.Validate(json, 14, "Map"));
        Assert.Contains("about 15 tokens; the largest parts are map → tiles (10), x (2).", e.Message);
    }

    [Fact]
    public void JsonMetadataBudgetCountsElementsLikeBytesAndRefusesBadUtf8()
    {
        var json = """{"a":[1,2],"b":{"c":true}}"""u8.ToArray();
        using var document = JsonDocument.Parse(json);
        // Raw bytes and a parsed element give the same count. Root, a, the array, 1, 2, b, its
        // object, c and true make 9.
        JsonMetadataBudget.Validate(json, 9, "Pack");
        JsonMetadataBudget.Validate(document.RootElement, 9, "Pack");
        Assert.Throws<InvalidDataException>(() => JsonMetadataBudget.Validate(json, 8, "Pack"));
        Assert.Throws<InvalidDataException>(() => JsonMetadataBudget.Validate(document.RootElement, 8, "Pack"));
        // A 0xFF byte inside a string is not valid UTF-8, and the message names the label.
        var bad = Assert.Throws<InvalidDataException>(() => JsonMetadataBudget.Validate(new byte[] { (byte)'"', 0xFF, (byte)'"' }, 9, "Pack"));
        Assert.Equal("Pack metadata contains invalid UTF-8.", bad.Message);
    }

    [Fact]
    public void AtomicFileKeepsABackupAndSurvivesAFailedWrite()
    {
        var path = Path.Combine(_dir, "map.txt");
        File.WriteAllText(path, "old");
        // Replacing a file keeps its previous content in a .bak file beside it.
        AtomicFile.WriteAllBytes(path, "new"u8.ToArray());
        Assert.Equal("new", File.ReadAllText(path));
        Assert.Equal("old", File.ReadAllText(path + ".bak"));
        // The callback fails after writing half its bytes. The target keeps its earlier content,
        // and no temporary file is left beside it.
        Assert.Throws<IOException>(() => AtomicFile.Write(path, s => { s.Write("half"u8); throw new IOException("disk"); }));
        Assert.Equal("new", File.ReadAllText(path));
        Assert.Equal(["map.txt", "map.txt.bak"], Directory.GetFiles(_dir).Select(f => Path.GetFileName(f)).Order());
    }

    [Fact]
    public void AtomicFileVerifiesHashesAndLimitsNames()
    {
        var path = Path.Combine(_dir, "sub", "a.bin");
        int guards = 0;
        // The sub folder does not exist yet. The write creates it, calls the guard once, and
        // returns the upper-case hex SHA-256 of the bytes written. A null guard result lets the
        // write go through.
        var digest = AtomicFile.WriteWithCommitGuard(path, s => s.Write([1, 2]), () => { guards++; return null; });
        Assert.Equal(Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2 })), digest);
        Assert.Equal(1, guards);
        Assert.Throws<InvalidDataException>(() =>
            AtomicFile.WriteVerified(path, s => s.Write([3]), _ => throw new InvalidDataException()));
        Assert.Equal([1, 2], File.ReadAllBytes(path));
        // With .bak added, 251 characters make 255 and pass, while 252 make 256 and fail. Without
        // a backup, the bare 255-character name passes.
        AtomicFile.ValidateName(Path.Combine(_dir, new string('n', 251)));
        Assert.Throws<PathTooLongException>(() => AtomicFile.ValidateName(Path.Combine(_dir, new string('n', 252))));
        AtomicFile.ValidateName(Path.Combine(_dir, new string('n', 255)), keepsBackup: false);
    }
}
