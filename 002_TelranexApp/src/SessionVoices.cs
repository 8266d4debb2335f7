/*
 * Stores speaker voice prints as a JSON map from speaker key to an encoded vector and a seconds
 * value, written through AtomicFiles and read back as VoicePrint values. ReadAsync is lenient: a
 * missing file, broken JSON or a bad encoding gives back whatever entries were decoded up to that
 * point, possibly none, rather than throwing.
 */
using System.IO;
using System.Text.Json;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// The consented voice prints captured with a paused session. They live in a
/// small JSON sidecar inside the session folder, so an interrupted recording
/// recovers them with the recording itself.
/// </summary>
internal static class SessionVoices
{
    /// <summary>
    /// On-disk shape of one print, with the vector kept in VoiceLibrary's text encoding.
    /// </summary>
    private sealed record Entry(string Vector, double Seconds);

    internal static string PathIn(string directory) => Path.Combine(directory, "voices.json");

    internal static Task WriteAsync(string directory,
            IReadOnlyDictionary<string, VoicePrint> voices, CancellationToken token)
        => AtomicFiles.WriteJsonAsync(
            PathIn(directory),
            voices.ToDictionary(pair => pair.Key,
                pair => new Entry(VoiceLibrary.Encode(pair.Value.Vector), pair.Value.Seconds)),
            token);

    internal static async Task<IReadOnlyDictionary<string, VoicePrint>> ReadAsync(
        string directory, CancellationToken token)
    {
        // Speaker keys are matched case-sensitively, so keys that differ only in case stay
        // separate prints.
        var voices = new Dictionary<string, VoicePrint>(StringComparer.Ordinal);
        if (!File.Exists(PathIn(directory))) return voices;
        try
        {
            var document = await File.ReadAllTextAsync(PathIn(directory), token).ConfigureAwait(false);
            var stored = JsonSerializer.Deserialize<Dictionary<string, Entry>>(document, AtomicFiles.JsonOptions)
                         ?? [];
            foreach (var (speaker, entry) in stored)
            {
                // A JSON null entry, or one without a vector, is skipped rather than failing the
                // whole read.
                if (entry?.Vector is null) continue;
                var vector = VoiceLibrary.Decode(entry.Vector);
                // A vector that decodes to null or to zero length is dropped, so every restored
                // print has data.
                if (vector is { Length: > 0 })
                    voices[speaker] = new VoicePrint(vector, entry.Seconds);
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or FormatException
                                                       or UnauthorizedAccessException) { }
        // If a listed exception stops the loop partway, speakers already decoded are still
        // returned; cancellation is not caught and propagates.
        return voices;
    }
}
