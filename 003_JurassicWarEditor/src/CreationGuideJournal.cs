/*
 * Stores review receipts for creation-guide steps in a JSON file and answers whether each step is
 * complete. A receipt maps guide id, hashed target and step key to the reviewed revision, so a
 * later revision change reopens the step. Automatic steps read CreationState.Ready instead. A
 * failed load leaves an empty set and sets Error, which blocks writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JurassicWar.Core.Formats;

namespace JurassicWar.Editor;

internal sealed class CreationGuideJournal
{
    readonly string _path;
    Data _data = new();
    internal string Error { get; private set; } = "";
    internal CreationGuideJournal(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(path))
            {
                // Caps the file at 1 MiB before reading it whole.
                if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("Guide progress exceeds its size limit.");
                _data = JsonSerializer.Deserialize<Data>(File.ReadAllBytes(path)) ?? throw new InvalidDataException("Missing guide progress.");
                // Rejects the whole file unless it matches the shape Record writes.
                if (_data.Version != 1 || _data.Receipts == null || _data.Receipts.Count > 8192 || _data.Receipts.Any(p => p.Key.Length > 260 || p.Value == null || p.Value.Length != 64 || p.Value.Any(c => !Uri.IsHexDigit(c)))) throw new InvalidDataException("Invalid guide progress.");
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or JsonException or UnauthorizedAccessException)
        {
            // Only the listed exception types are absorbed; others propagate.
            Error = "Cannot read guide progress: " + ex.Message;
            _data = new();
        }
    }
    /// <summary>
    /// Hashing gives fixed-size keys. For "test", TestTarget joins the hash, giving one receipt per
    /// target and tested-map pair.
    /// </summary>
    static string Key(CreationDefinition guide, CreationState state, CreationStep step) =>
        guide.Id + "/" + CreationCatalog.Hash(state.Target + (step.Key == "test" ? "/" + state.TestTarget : "")) + "/" + step.Key;
    static string Revision(CreationState state, CreationStep step) =>
        step.Key == "test" && state.TestRevision.Length > 0 ? CreationCatalog.Hash(new { State = state.Revision, Launch = state.TestRevision }) : state.Revision;
    internal bool Done(CreationDefinition guide, CreationState state, CreationStep step)
    {
        // Also needs a full 64-character revision and a non-empty target.
        if (step.Evidence != CreationEvidence.Automatic) return state.Revision.Length == 64 && state.Target.Length > 0 && (step.Key != "test" || state.Ready.GetValueOrDefault("testable"))
                && _data.Receipts.GetValueOrDefault(Key(guide, state, step)) == Revision(state, step);
        return state.Ready.GetValueOrDefault(step.Key);
    }
    internal void Record(CreationDefinition guide, CreationState state, CreationStep step)
    {
        if (Error.Length > 0) throw new InvalidDataException(Error + " Existing progress was left intact.");
        if (state.Target.Length == 0 || state.Revision.Length != 64 || state.Problem.Length > 0) throw new InvalidDataException(state.Problem.Length > 0 ? state.Problem : "Create or select the working content first.");
        if (step.Evidence == CreationEvidence.Automatic) throw new InvalidDataException("This step is detected automatically.");
        if (step.Key == "test" && !state.Ready.GetValueOrDefault("testable")) throw new InvalidDataException("Save a playable map and attach the current asset pack before recording its playtest review.");
        // Works on a copy and swaps _data only after the write, so a throwing write leaves memory
        // unchanged. Replacing a key keeps the count.
        var next = new Data { Receipts = new(_data.Receipts) };
        next.Receipts[Key(guide, state, step)] = Revision(state, step);
        if (next.Receipts.Count > 8192) throw new InvalidDataException("Guide progress is full. Clear an old review before adding more.");
        AtomicFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(next));
        _data = next;
    }
    internal void Clear(CreationDefinition guide, CreationState state, CreationStep step)
    {
        if (Error.Length > 0) throw new InvalidDataException(Error);
        // Needs no valid state; an absent key still rewrites the file.
        var next = new Data { Receipts = new(_data.Receipts) }; next.Receipts.Remove(Key(guide, state, step));
        AtomicFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(next)); _data = next;
    }
    sealed class Data { public int Version { get; set; } = 1; public Dictionary<string, string> Receipts { get; set; } = new(); }
}
