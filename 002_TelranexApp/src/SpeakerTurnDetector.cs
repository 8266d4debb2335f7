using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Who spoke when: the diarizer's turns, a voice print for pieces of them, and the turns regrouped
/// by those prints. Both models run outside the program: in the speech worker, which stays loaded
/// between the blocks of a live recording, or, for a whole file with its progress, the prints in
/// a <see cref="VoicePrinter"/> child of their own.
/// </summary>
internal static class SpeakerTurnDetector
{
    /// <summary>Prints at least this alike are one voice.</summary>
    const double SameVoice = .45;
    /// <summary>At most this many pieces of a recording are printed.</summary>
    const int PieceLimit = 100;

    /// <summary>Turns need the native runtime, which the worker loads, and the diarizer model.</summary>
    internal static bool Available(ModelManager models) =>
        models.RuntimePresent && models.SpeakerDiarizerPath is not null;

    /// <summary>
    /// The voices of the file at <paramref name="path"/>, or of its <paramref name="keep"/> range
    /// only; with no voice-print model the diarizer's turns come back as they are.
    /// </summary>
    internal static async Task<VoiceRegrouping> VoicesAsync(ModelManager models, string path, CancellationToken token,
        SpeechRange? keep = null, Action<double>? progress = null)
    {
        var reply = await LocalSpeechWorker.RecognizeAsync(models.RuntimeDirectory, models.ModelPath(ModelCatalog.Parakeet),
            models.Gpu, new(path, 0, 0, "", false, ComputeBudget.BatchThreads, TurnsModel: models.SpeakerDiarizerPath),
            token).ConfigureAwait(false);
        VoiceTurn[] turns = [.. (reply.Segments ?? [])
            .Select(turn => keep is { } block
                ? new VoiceTurn(Math.Max(turn.StartMs, block.StartMs), Math.Min(turn.EndMs, block.EndMs), turn.Voice)
                : new VoiceTurn(turn.StartMs, turn.EndMs, turn.Voice))
            .Where(turn => turn.EndMs > turn.StartMs)];
        progress?.Invoke(.5);
        var pieces = VoiceRegroup.Pieces(turns, VoicePrinter.MinimumMs, VoicePrinter.MaximumMs, PieceLimit);
        if (!VoicePrinter.Available(models) || pieces.Count == 0)
        {
            progress?.Invoke(1);
            return new VoiceRegrouping(turns, new Dictionary<int, VoicePrint>());
        }
        var prints = await PrintsAsync(models, path, pieces.Select(piece => piece.Range).ToArray(), token,
            progress is null ? null : fraction => progress(.5 + fraction / 2), resident: progress is null).ConfigureAwait(false);
        // Short voices of one block are kept: the voices of a whole call are settled later.
        return VoiceRegroup.Regroup(turns, pieces, [.. prints.Select(VoicePrinter.Decode)], SameVoice,
            preserveShortVoices: keep.HasValue);
    }

    /// <summary>
    /// One print for the voice heard in <paramref name="ranges"/> (a single speaker's), the pieces'
    /// prints averaged by length; null when none could be printed.
    /// </summary>
    internal static async Task<VoicePrint?> PrintOfAsync(ModelManager models, string path, IReadOnlyList<SpeechRange> ranges,
        CancellationToken token, Action<double>? progress, bool resident)
    {
        if (!VoicePrinter.Available(models)) return null;
        var pieces = VoiceRegroup.Pieces([.. ranges.Select(range => new VoiceTurn(range.StartMs, range.EndMs, 0))],
            VoicePrinter.MinimumMs, VoicePrinter.MaximumMs, PieceLimit);
        if (pieces.Count == 0) return null;
        var prints = await PrintsAsync(models, path, pieces.Select(piece => piece.Range).ToArray(), token, progress, resident)
            .ConfigureAwait(false);
        VoicePrint[] heard = [.. prints.Select((print, index) => VoicePrinter.Decode(print) is { } vector
                ? new VoicePrint(vector, pieces[index].Range.DurationMs / 1000.0) : null).OfType<VoicePrint>()];
        return heard.Length == 0 ? null : VoicePrint.Average(heard);
    }

    /// <summary>The prints of the ranges, in their order, through the worker or a child of their own.</summary>
    static async Task<string?[]> PrintsAsync(ModelManager models, string path, SpeechRange[] ranges,
        CancellationToken token, Action<double>? progress, bool resident)
    {
        long[][] spans = [.. ranges.Select(range => new[] { range.StartMs, range.EndMs })];
        if (!resident) return await VoicePrinter.PrintsAsync(models, path, spans, token, progress).ConfigureAwait(false);
        var reply = await LocalSpeechWorker.RecognizeAsync(models.RuntimeDirectory, models.ModelPath(ModelCatalog.Parakeet),
            models.Gpu, new(path, 0, 0, "", false, ComputeBudget.BatchThreads, PrintModel: models.VoicePrintPath, Ranges: spans),
            token).ConfigureAwait(false);
        progress?.Invoke(1);
        return [.. reply.Prints ?? []];
    }
}
