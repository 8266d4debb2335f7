/*
 * Keeps a JSON library of named voice embeddings on disk, matches temporary speakers against it,
 * and learns from confirmed names. Each method that touches the file first takes the one-slot
 * semaphore, so within one instance loads, writes and restores never overlap. Vectors are stored
 * as Base64 of raw float bytes; entries that fail to decode become empty and are ignored.
 * ReadSavedAsync and RestoreAsync let a caller snapshot the file before a change and roll it back
 * later.
 */
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using Telranex.Core.Processing;
using Telranex.Core.Localization;

namespace Telranex.App;

public sealed class VoiceLibrary(string dataDirectory)
{
    string directory = dataDirectory;
    private string path = Path.Combine(dataDirectory, "voices.json");
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// A match needs a top similarity of at least 0.55 and a lead of at least 0.08 over the
    /// runner-up; for example, 0.70 against 0.64 differs by 0.06 and is rejected. Voices shorter
    /// than 4 seconds are neither matched nor learned.
    /// </summary>
    internal const double KnownVoice = .55;
    internal const double Margin = .08;
    internal const double MinimumSeconds = 4;

    internal static string Encode(float[] vector) => Convert.ToBase64String(MemoryMarshal.AsBytes(vector.AsSpan()));
    internal static float[] Decode(string text) => MemoryMarshal.Cast<byte, float>(Convert.FromBase64String(text)).ToArray();
    /// <summary>
    /// A missing file gives an empty list, but an unreadable or malformed file gives null, so
    /// writers can tell a damaged library from an absent one.
    /// </summary>
    async Task<List<Person>?> TryLoadAsync(CancellationToken token)
    {
        if (!File.Exists(path)) return [];
        try { return JsonSerializer.Deserialize<List<Person>>(await File.ReadAllTextAsync(path, token).ConfigureAwait(false), AtomicFiles.JsonOptions) ?? []; }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Read-only callers treat a damaged library as empty.
    /// </summary>
    async Task<List<Person>> LoadAsync(CancellationToken token) => (await TryLoadAsync(token).ConfigureAwait(false)) ?? [];

    /// <summary>Finds saved voices that are clearly the same people. Temporary speaker names are
    /// never promoted into this library.</summary>
    public async Task<IReadOnlyDictionary<string, string>> RecognizeAsync(IReadOnlyDictionary<string, VoicePrint> voices,
        CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // People whose vector cannot be decoded are dropped before ranking.
            var people = (await LoadAsync(token).ConfigureAwait(false)).Select(person =>
                    (person.Name, Vector: TryDecode(person.Vector)))
                .Where(person => person.Vector.Length != 0).ToArray();
            var identified = new List<(string Temporary, string Name, double Similarity)>();
            foreach (var (temporary, voice) in voices)
            {
                if (voice.Seconds < MinimumSeconds) continue;
                // Similarities that are NaN or infinite, such as from vectors of different length,
                // are discarded rather than ranked.
                var ranked = people.Select(person => (person.Name,
                        Similarity: VoicePrint.Similarity(person.Vector, voice.Vector)))
                    .Where(person => double.IsFinite(person.Similarity))
                    .OrderByDescending(person => person.Similarity).ToArray();
                if (ranked.Length == 0 || ranked[0].Similarity < KnownVoice) continue;
                // With a single saved person, only the 0.55 threshold applies.
                if (ranked.Length > 1 && ranked[0].Similarity - ranked[1].Similarity < Margin) continue;
                identified.Add((temporary, ranked[0].Name, ranked[0].Similarity));
            }
            // Each saved person is given to at most one temporary speaker: the closest match.
            return identified.GroupBy(match => match.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.MaxBy(match => match.Similarity))
                .ToDictionary(match => match.Temporary, match => match.Name, StringComparer.Ordinal);
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<string>> NamesAsync(int most, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Most recently heard names come first, capped at most entries.
        try { return (await LoadAsync(token).ConfigureAwait(false)).OrderByDescending(person => person.Heard).Select(person => person.Name).Take(most).ToArray(); }
        finally { gate.Release(); }
    }

    /// <summary>Stores a name only for a voice heard long enough. When a saved name is confirmed
    /// again, the new sample is averaged with the saved voice.</summary>
    public async Task LearnAsync(IReadOnlyDictionary<string, string> names, IReadOnlyDictionary<string, VoicePrint> voices,
        CancellationToken token)
    {
        // Pairs with a blank name, or with no voice of at least 4 seconds, are dropped before the
        // lock is taken; names are trimmed.
        var heard = names.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)
                && voices.TryGetValue(pair.Key, out var voice) && voice.Seconds >= MinimumSeconds)
            .Select(pair => (Name: pair.Value.Trim(), Voice: voices[pair.Key])).ToArray();
        if (heard.Length == 0) return;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var people = await TryLoadAsync(token).ConfigureAwait(false);
            if (people is null) return; // never overwrite a library that could not be read
            // If two speakers carry the same name, the second averages into the entry the first
            // just updated.
            foreach (var (name, heardVoice) in heard)
            {
                var index = people.FindIndex(person => person.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // A saved vector whose length differs from the new sample is replaced by the
                // sample instead of being averaged.
                var knownVector = index >= 0 ? TryDecode(people[index].Vector) : [];
                // The saved voice's weight is capped at an hour so a new sample still adapts it.
                var knownVoice = index >= 0 && knownVector.Length == heardVoice.Vector.Length
                    ? VoicePrint.Average([new VoicePrint(knownVector, Math.Min(people[index].Seconds, 3600)), heardVoice])
                    : VoicePrint.Average([heardVoice]);
                // Heard is set to now, which moves this name to the front of NamesAsync.
                var updated = new Person(name, Encode(knownVoice.Vector), knownVoice.Seconds, DateTimeOffset.UtcNow);
                if (index >= 0) people[index] = updated;
                else people.Add(updated);
            }
            // The data directory may not exist yet on the first save.
            Directory.CreateDirectory(directory);
            await AtomicFiles.WriteJsonAsync(path, people, token).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    internal async Task<byte[]?> ReadSavedAsync(CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Returns the current file bytes, taken under the lock, for a later RestoreAsync.
        try { return AtomicFiles.Read(path); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Rolls back to previous only when the file still holds exactly expected, the bytes this
    /// caller wrote.
    /// </summary>
    internal async Task RestoreAsync(byte[]? expected, byte[]? previous, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A newer edit may have finished while this enrollment was saving. Restoring an older
            // copy would silently erase that newer, unrelated change.
            if (SameBytes(AtomicFiles.Read(path), expected))
                await AtomicFiles.RestoreAsync(path, previous, token).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Two nulls count as equal; null and non-null never do.
    /// </summary>
    internal static bool SameBytes(byte[]? left, byte[]? right) => left is null
        ? right is null
        : right is not null && left.AsSpan().SequenceEqual(right);
    /// <summary>
    /// Null or malformed Base64 gives an empty vector, which callers treat as no saved voice.
    /// </summary>
    private static float[] TryDecode(string? text)
    {
        try { return text is null ? [] : Decode(text); }
        catch (FormatException) { return []; }
    }
    private sealed record Person(string Name, string Vector, double Seconds, DateTimeOffset Heard);
}
