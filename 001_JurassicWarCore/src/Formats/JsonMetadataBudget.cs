/*
 * Enforces a token budget on JSON metadata, given either as raw UTF-8 bytes or as a parsed
 * JsonElement, and throws InvalidDataException when the input has invalid UTF-8 or goes over the
 * limit. The byte path decodes strictly first, then streams tokens and counts every token except
 * end-of-object and end-of-array. Only on overflow does it parse the whole document, so the
 * message can name the largest sections. The element path walks the tree recursively and counts
 * each value and each property name, so both paths count {"a":1} as three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace JurassicWar.Core.Formats
{
    internal static class JsonMetadataBudget
    {
        internal static void Validate(ReadOnlySpan<byte> json, int maximumTokens, string kind)
        {
            // The strict encoding makes GetCharCount throw on malformed bytes before the reader
            // sees them.
            try { StrictUtf8.GetCharCount(json); }
            catch (DecoderFallbackException exception)
            { throw new InvalidDataException(kind + " metadata contains invalid UTF-8.", exception); }
            Utf8JsonReader reader = new(json);
            int count = 0;
            while (reader.Read())
            {
                JsonTokenType type = reader.TokenType;
                if (type is JsonTokenType.EndObject or JsonTokenType.EndArray)
                    continue;
                // With maximumTokens 2, {"a":1} throws at its third token, the number.
                if (++count > maximumTokens)
                    throw Error(maximumTokens, kind, Describe(json));
            }
        }

        // Names the largest top-level sections, descending one level into an object dominated by a single child.
        private static string Describe(ReadOnlySpan<byte> json)
        {
            try
            {
                using var document = JsonDocument.Parse(json.ToArray());
                if (document.RootElement.ValueKind != JsonValueKind.Object) return "";
                List<(string Name, int Count)> sections = [];
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // own includes the property name, so a property holding an empty object counts
                    // 2.
                    int own = 1 + Count(property.Value);
                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        var child = property.Value.EnumerateObject()
                            .Select(p => (p.Name, 1 + Count(p.Value))).OrderByDescending(p => p.Item2).FirstOrDefault();
                        // The report descends into a child only when that child holds more than
                        // half of its parent's tokens. For example, a parent totalling 10 with a
                        // largest child of 6 is reported as "parent → child (6)".
                        if (child.Name is not null && child.Item2 * 2 > own)
                        { sections.Add(($"{property.Name} → {child.Name}", child.Item2)); continue; }
                    }
                    sections.Add((property.Name, own));
                }
                // The extra one is the root object's start token, which keeps the total equal to
                // the reader's count.
                int total = 1 + document.RootElement.EnumerateObject().Sum(p => 1 + Count(p.Value));
                string largest = string.Join(", ", sections.OrderByDescending(p => p.Item2).Take(3)
                    .Select(p => $"{p.Item1} ({p.Item2:N0})"));
                // The leading space lets Error append this text straight after its limit sentence.
                return $" It has about {total:N0} tokens; the largest parts are {largest}.";
            }
            catch (JsonException) { return ""; }
        }

        /// <summary>
        /// Counts one for the value or its start token, plus one per property name, and never
        /// counts end tokens.
        /// </summary>
        private static int Count(System.Text.Json.JsonElement value) => value.ValueKind switch
        {
            JsonValueKind.Object => 1 + value.EnumerateObject().Sum(p => 1 + Count(p.Value)),
            JsonValueKind.Array => 1 + value.EnumerateArray().Sum(Count), _ => 1,
        };

        internal static void Validate(JsonElement json, int maximumTokens, string kind)
        {
            // Touching the raw text enforces the contiguous UTF-8 decoding the byte preflight enforces on files.
            try { json.GetRawText(); }
            catch (InvalidOperationException exception)
            { throw new InvalidDataException(kind + " metadata contains invalid UTF-8.", exception); }
            int count = 0;
            // count is shared by ref across the whole recursion, so the limit applies to the
            // entire tree.
            Visit(json, maximumTokens, kind, ref count);
        }

        private static InvalidDataException Error(int maximumTokens, string kind, string details = "") =>
            new($"{kind} metadata exceeds the game's {maximumTokens:N0} JSON token limit.{details} Reduce the metadata before saving or playing this content.");

        /// <summary>
        /// The first argument omits a byte order mark, and the second makes decoding throw on
        /// invalid bytes.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(false, true);

        private static void Visit(JsonElement value, int maximumTokens, string kind, ref int count)
        {
            if (++count > maximumTokens)
                throw Error(maximumTokens, kind);
            if (value.ValueKind == JsonValueKind.Object)
                foreach (var property in value.EnumerateObject())
                {
                    // Each property name costs a token before its value is visited.
                    if (++count > maximumTokens)
                        throw Error(maximumTokens, kind);
                    Visit(property.Value, maximumTokens, kind, ref count);
                }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray())
                    Visit(item, maximumTokens, kind, ref count);
        }
    }
}
