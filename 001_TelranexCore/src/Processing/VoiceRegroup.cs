namespace Telranex.Core.Processing;

// Which voice belongs to whom, and what only one voice says. Pure: the pieces
// with their prints, and the turns, in; `VoiceRegrouping` out.
public static class VoiceRegroup
{
    // Nothing is said of a voice until it has spoken this long, no matter how
    // short the rest of the conversation is.
    private const double MinimumVoiceSeconds = 4;
    // At least this much, and a voice is said whatever the others say.
    private const double CertainVoiceSeconds = 10;
    /// <summary>
    /// Between the two, a voice of 4 to 10 seconds counts when it is at least 2% of all that was
    /// said. With 300 s in all it needs 6 s. Below 200 s in all, the 4 s floor decides.
    /// </summary>
    private const double CertainVoiceShare = 0.02;

    /// <summary>Whether a voice deserves a name, by what it has said.</summary>
    public static bool IsPerson(double seconds, double allSeconds) =>
        seconds >= CertainVoiceSeconds || (seconds >= MinimumVoiceSeconds && seconds >= allSeconds * CertainVoiceShare);

    // A turn of at least `minimumMs` is cut into equal pieces no longer than
    // `maximumMs`; shorter turns contribute nothing. Past `limit`, the longest
    // pieces are kept, in time order.
    public static IReadOnlyList<VoicePiece> Pieces(IReadOnlyList<VoiceTurn> turns, int minimumMs, int maximumMs, int limit)
    {
        var pieces = new List<VoicePiece>();
        for (var turn = 0; turn < turns.Count; turn++)
        {
            var lengthMs = turns[turn].EndMs - turns[turn].StartMs;
            // Turns shorter than minimumMs get no pieces. When the turns are rebuilt, they take
            // the number of the nearest piece instead.
            if (lengthMs < minimumMs) continue;
            // Bounds come from integer division of the running product, so the pieces tile the
            // turn with no gap and the last one ends exactly at EndMs. A 25000 ms turn with
            // maximumMs 10000 gives 3 pieces: 0–8333, 8333–16666 and 16666–25000.
            var count = (int)Math.Ceiling((double)lengthMs / maximumMs);
            for (var piece = 0; piece < count; piece++)
            {
                pieces.Add(new(new(
                    turns[turn].StartMs + lengthMs * piece / count,
                    turns[turn].StartMs + lengthMs * (piece + 1) / count), turn));
            }
        }

        // Pieces of equal length keep their time order, since LINQ ordering is stable. The final
        // sort puts the kept pieces back in time order.
        return pieces.Count <= limit
            ? pieces
            : pieces.OrderByDescending(piece => piece.Range.DurationMs).Take(limit).OrderBy(piece => piece.Range.StartMs).ToArray();
    }

    // A piece is certainly its turn's voice when that voice alone is at least
    // half of it, and the piece at least three seconds.
    private const int SureMs = 3000;
    private const double SureShared = 0.5;

    /// <summary>
    /// A 4000 ms piece is sure with 2000 ms alone. A piece under 3000 ms never is.
    /// </summary>
    private static bool Sure(IReadOnlyList<VoiceTurn> turns, VoicePiece piece) =>
        piece.Range.DurationMs >= SureMs && SoloMs(turns, piece) >= SureShared * piece.Range.DurationMs;

    private static long SoloMs(IReadOnlyList<VoiceTurn> turns, VoicePiece piece)
    {
        var own = turns[piece.Turn].Voice;
        var shared = 0L;
        var from = piece.Range.StartMs;
        // Other-voice turns are taken by start, and `from` only moves forward, so overlapping
        // turns are not counted twice. A piece at 0–4000 with turns at 1000–3000 and 2000–3500
        // shares 2500 ms and keeps 1500 ms alone.
        foreach (var turn in turns.Where(turn => turn.Voice != own && turn.EndMs > piece.Range.StartMs && turn.StartMs < piece.Range.EndMs)
                                  .OrderBy(turn => turn.StartMs))
        {
            var start = Math.Max(turn.StartMs, from);
            var end = Math.Min(turn.EndMs, piece.Range.EndMs);
            if (end > start) { shared += end - start; from = end; }
        }

        return piece.Range.DurationMs - shared;
    }

    // Regroups the pieces by their prints: the sure pieces are clustered, the
    // others follow the nearest sure piece of the same voice, else the most
    // similar cluster, else stand as a voice of their own. Groups too small to
    // be a person are folded into the nearest kept group, and the turns are
    // rebuilt with the groups' numbers, given in time order.
    public static VoiceRegrouping Regroup(IReadOnlyList<VoiceTurn> turns, IReadOnlyList<VoicePiece> pieces,
                                          IReadOnlyList<float[]> prints, double sameVoice,
                                          bool preserveShortVoices = false)
    {
        // A piece is "known" when a print was kept for it. Only the sure ones
        // are clustered.
        var known = Enumerable.Range(0, Math.Min(pieces.Count, prints.Count))
                              .Where(index => prints[index] != null).ToArray();
        // With no print at all, the turns come back unchanged and without prints.
        if (known.Length == 0) return new(turns, new Dictionary<int, VoicePrint>(), null);
        var voiced = known.Select(index => new VoicePrint(prints[index], pieces[index].Range.DurationMs / 1000.0)).ToArray();
        var sure = known.Select(index => Sure(turns, pieces[index])).ToArray();
        // When no piece is sure, every piece is trusted.
        var nothingSure = !sure.Contains(true);
        // Without this, nothing would be clustered.
        if (nothingSure) Array.Fill(sure, true);
        var trusted = Enumerable.Range(0, known.Length).Where(index => sure[index]).ToArray();
        var clustered = VoiceGroups.Cluster(trusted.Select(index => voiced[index]).ToArray(), sameVoice);
        var groups = new int[known.Length];
        // `clustered` is in the order of `trusted`, while `groups` is indexed like `known`.
        for (var piece = 0; piece < trusted.Length; piece++) groups[trusted[piece]] = clustered[piece];
        var defines = (bool[])sure.Clone();
        var unsure = new HashSet<int>();

        if (nothingSure)
        {
            // Every cluster is then unsure.
            unsure.UnionWith(clustered);
        }
        else
        {
            // A piece that is not sure follows the nearest sure piece of its
            // turn's voice; failing that, the most similar cluster centre; and
            // failing that, it stands as a new unsure voice, one per turn voice.
            var centres = trusted.Select(index => clustered[Array.IndexOf(trusted, index)]).Distinct()
                                .ToDictionary(group => group, group => VoicePrint.Average(
                                    trusted.Where((index, at) => clustered[at] == group).Select(index => voiced[index])));
            var numbers = new Dictionary<int, int>();
            for (var piece = 0; piece < known.Length; piece++)
            {
                if (sure[piece]) continue;
                var pieceTurn = pieces[known[piece]].Turn;
                var voice = turns[pieceTurn].Voice;
                var near = -1;
                var gap = long.MaxValue;
                foreach (var other in trusted)
                {
                    var range = pieces[known[other]].Range;
                    var distance = Math.Max(0, Math.Max(range.StartMs - pieces[known[piece]].Range.EndMs,
                                                        pieces[known[piece]].Range.StartMs - range.EndMs));
                    if (turns[pieces[known[other]].Turn].Voice == voice && distance < gap)
                    {
                        near = other;
                        gap = distance;
                    }
                }
                if (near >= 0)
                {
                    // Following a sure piece or a centre does not make a piece define its group,
                    // so its seconds do not count towards being a person.
                    groups[piece] = groups[near];
                    continue;
                }
                // At least one piece is sure here, so `centres` is not empty.
                var nearestCentre = centres.MaxBy(center => VoicePrint.Similarity(center.Value.Vector, voiced[piece].Vector));
                if (VoicePrint.Similarity(nearestCentre.Value.Vector, voiced[piece].Vector) >= sameVoice)
                {
                    groups[piece] = nearestCentre.Key;
                    continue;
                }
                // Nothing close, and nothing to send it to: a voice of its own.
                if (!numbers.TryGetValue(voice, out var number))
                {
                    // One number per turn voice, shared by all its unmatched pieces, which alone
                    // define it.
                    numbers.Add(voice, number = centres.Count + numbers.Count);
                    unsure.Add(number);
                }
                groups[piece] = number;
                defines[piece] = true;
            }
        }

        // A group is kept when short voices are preserved, or when it is not
        // unsure (unless nothing was sure) and has said enough to be a person.
        // If none qualifies, the longest one is kept.
        var all = Enumerable.Range(0, known.Length).Where(index => defines[index]).GroupBy(index => groups[index])
                       .ToDictionary(group => group.Key, group => group.Sum(index => voiced[index].Seconds));
        // Only defining pieces count, both in a group's seconds and in this total.
        var totalSeconds = all.Values.Sum();
        var trustedGroups = all.Where(pair => preserveShortVoices
                                              || ((nothingSure || !unsure.Contains(pair.Key))
                                                  && IsPerson(pair.Value, totalSeconds)))
                               .Select(pair => pair.Key).ToHashSet();
        // `all` is never empty here, so one group is always kept and the folding below always has
        // a centre to go to.
        if (trustedGroups.Count == 0) trustedGroups.Add(all.MaxBy(pair => pair.Value).Key);
        // A kept group's centre is the average of its defining pieces.
        var keptCentres = trustedGroups.ToDictionary(group => group, group => VoicePrint.Average(
            Enumerable.Range(0, known.Length).Where(index => defines[index] && groups[index] == group).Select(index => voiced[index])));
        // The pieces of the other groups go to the most similar kept centre,
        // and no longer define it.
        foreach (var piece in Enumerable.Range(0, groups.Length).Where(index => !trustedGroups.Contains(groups[index])))
        {
            groups[piece] = keptCentres.MaxBy(center => VoicePrint.Similarity(center.Value.Vector, voiced[piece].Vector)).Key;
            defines[piece] = false;
        }

        // Groups are numbered from 1, in the time order of their first piece.
        var groupNumbers = new Dictionary<int, int>();
        var voiceOf = new int[known.Length];
        // Pieces with the same start keep their index order.
        foreach (var piece in Enumerable.Range(0, known.Length).OrderBy(index => pieces[known[index]].Range.StartMs))
            voiceOf[piece] = groupNumbers.TryGetValue(groups[piece], out var number) ? number : groupNumbers[groups[piece]] = groupNumbers.Count + 1;

        var piecesOf = Enumerable.Range(0, known.Length).ToLookup(index => pieces[known[index]].Turn);
        var rebuilt = new List<VoiceTurn>();
        var unprinted = new Dictionary<int, int>();
        var trustedSlots = trusted.Select(index => turns[pieces[known[index]].Turn].Voice).ToHashSet<int>();
        // Overlapping turns each count in full, so overlap adds to this total.
        var speechSeconds = turns.Sum(turn => (turn.EndMs - turn.StartMs) / 1000.0);
        // Turn voices without a trusted piece that took at least two turns and
        // said enough alone to be a person are kept as they are, under a
        // number of their own.
        var preservedSlots = preserveShortVoices || nothingSure ? new HashSet<int>()
                           : turns.Select((turn, index) => (turn, index)).Where(entry => !trustedSlots.Contains(entry.turn.Voice))
                                  .GroupBy(entry => entry.turn.Voice)
                                  .Where(slot => slot.Count() >= 2
                                                 && IsPerson(slot.Sum(entry => SoloMs(turns, new(new(entry.turn.StartMs, entry.turn.EndMs), entry.index))) / 1000.0,
                                                             speechSeconds))
                                  .Select(slot => slot.Key).ToHashSet();
        for (var turn = 0; turn < turns.Count; turn++)
        {
            if (preservedSlots.Contains(turns[turn].Voice))
            {
                // The whole turn keeps its span under one number, placed after all the group
                // numbers.
                rebuilt.Add(turns[turn] with { Voice = Unprinted(turns[turn].Voice) });
                continue;
            }
            var turnPieces = piecesOf[turn].OrderBy(piece => pieces[known[piece]].Range.StartMs).ToArray();
            if (turnPieces.Length == 0)
            {
                rebuilt.Add(turns[turn] with { Voice = Approximate(turns[turn]) });
                continue; // no piece of its own: the number of the nearest one
            }
            // The turn is cut where the voice of its pieces changes; the last
            // part runs to the turn's end.
            var start = turns[turn].StartMs;
            for (var piece = 0; piece < turnPieces.Length; piece++)
            {
                var last = piece + 1 == turnPieces.Length;
                // Consecutive pieces with the same number merge. A part ends where its last piece
                // ends, so time not covered by a known piece falls to the next part.
                if (!last && voiceOf[turnPieces[piece + 1]] == voiceOf[turnPieces[piece]]) continue;
                var end = last ? turns[turn].EndMs
                        : pieces[known[turnPieces[piece]]].Range.EndMs;
                rebuilt.Add(new(start, end, voiceOf[turnPieces[piece]]));
                start = end;
            }
        }

        // Each number's print is the average of its defining pieces.
        var printed = Enumerable.Range(0, known.Length).Where(piece => defines[piece]).GroupBy(piece => voiceOf[piece])
                                .ToDictionary(group => group.Key, group => VoicePrint.Average(group.Select(index => voiced[index])));
        // The third set holds the kept unsure groups under their final numbers. When nothing was
        // sure, that is every kept group.
        return new VoiceRegrouping(rebuilt, printed.ToDictionary(pair => pair.Key, pair => pair.Value),
                                   unsure.Intersect(trustedGroups).Select(group => groupNumbers[group]).ToHashSet());

        // A turn voice kept without a print gets a number after all the
        // groups' numbers, the same one for each of its turns.
        int Unprinted(int native) => unprinted.TryGetValue(native, out var number) ? number : unprinted[native] = groupNumbers.Count + unprinted.Count + 1;

        // The number of the piece nearest a turn, pieces of the turn's own
        // voice first. With short voices preserved and no such piece, the
        // turn's voice gets a number of its own.
        int Approximate(VoiceTurn turn)
        {
            var voice = voiceOf[0];
            var bestGap = long.MaxValue;
            var ownVoiceFound = false;
            for (var piece = 0; piece < known.Length; piece++)
            {
                var gap = Math.Max(0, Math.Max(pieces[known[piece]].Range.StartMs - turn.EndMs,
                                               turn.StartMs - pieces[known[piece]].Range.EndMs));
                var same = turns[pieces[known[piece]].Turn].Voice == turn.Voice;
                // A piece of the turn's own voice always beats one of another voice, however far
                // away it is. Between pieces of the same kind, only a strictly smaller gap wins,
                // so the earliest index wins ties.
                if (same == ownVoiceFound ? gap >= bestGap : !same) continue;
                voice = voiceOf[piece];
                ownVoiceFound = same;
                bestGap = gap;
            }

            // With short voices preserved, a turn with no piece of its own voice gets a number
            // after the group numbers instead of a neighbour's.
            return preserveShortVoices && !ownVoiceFound ? Unprinted(turn.Voice) : voice;
        }
    }
}
