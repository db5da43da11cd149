/*
 * Defines the skin cursor and skin menu entries, whose raw byte buffers are left out of JSON while
 * their offsets, lengths and sizes are written, plus private payload helpers. PayloadKey gives
 * byte arrays a content-based identity for hash lookups. PayloadSlot pairs a byte range with an
 * optional check and a callback that receives bytes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JurassicWar.Core.Maps;

public sealed partial class CustomAssetPack
{
    public sealed partial class InterfaceIcon
    {
        /// <summary>
        /// Raw pixels are excluded from JSON, so serialized output carries only this type's other
        /// members.
        /// </summary>
        [JsonIgnore]
        public byte[] Pixels { get; set; } = Array.Empty<byte>();
    }

    public sealed class SkinCursor
    {
        public const int Count = 27;
        public const int RecordBytes = 1032;

        public int Index { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore]
        public byte[] Record { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Hd is written only when it is non-null, so entries without HD data omit it entirely.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InterfaceHd? Hd { get; set; }

        /// <summary>
        /// Record is cloned with ToArray, so the copy and the source never share one buffer; Hd is
        /// copied through its own Copy and stays null when absent.
        /// </summary>
        public SkinCursor Copy() => new() { Index = Index, Offset = Offset, Length = Length, Record = Record.ToArray(), Hd = Hd?.Copy() };
    }

    public sealed class SkinMenu
    {
        public int Member { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        [JsonIgnore]
        public byte[] Pixels { get; set; } = Array.Empty<byte>();
        public int Offset { get; set; }
        public int Length { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public InterfaceHd? Hd { get; set; }

        public SkinMenu Copy() => new() { Member = Member, Width = Width, Height = Height, Pixels = Pixels.ToArray(), Offset = Offset, Length = Length, Hd = Hd?.Copy() };
    }

    private sealed class PayloadVerdict
    {
        public int Kind;
        public long Samples;
    }

    // Content identity for dedupe: length, kind, the first and last 64 bytes and a strided sample
    // feed the hash, while equality compares the full bytes.
    private readonly struct PayloadKey(byte[] data, int kind) : IEquatable<PayloadKey>
    {
        private readonly byte[] _data = data;
        private readonly int _hash = MakeHash(data, kind);
        private readonly int _kind = kind;

        /// <summary>
        /// For a 100-byte array, the head span covers 0..63 and the tail span 36..99. The overlap
        /// is harmless. At 64 bytes or fewer, the strided loop never runs.
        /// </summary>
        private static int MakeHash(byte[] data, int kind)
        {
            var hash = new HashCode();
            hash.Add(data.Length);
            hash.Add(kind);
            hash.AddBytes(data.AsSpan(0, Math.Min(64, data.Length)));
            hash.AddBytes(data.AsSpan(Math.Max(0, data.Length - 64)));
            // For a 10,000-byte array, the sampled indices are 64, 4157 and 8250.
            for (int i = 64; i < data.Length; i += 4093)
                hash.Add(data[i]);
            return hash.ToHashCode();
        }

        /// <summary>
        /// Kind is compared first and same-array references short-circuit, so the full byte
        /// comparison settles hash collisions between arrays that differ only in unsampled bytes.
        /// </summary>
        public bool Equals(PayloadKey other) => _kind == other._kind
            && (ReferenceEquals(_data, other._data) || _data.AsSpan().SequenceEqual(other._data));
        public override bool Equals(object? obj) => obj is PayloadKey key && Equals(key);
        public override int GetHashCode() => _hash;
    }

    private delegate string? PayloadCheck(ReadOnlySpan<byte> data);

    private readonly record struct PayloadSlot(int Offset, int Length, PayloadCheck? Check, Action<byte[]> Assign);
}
