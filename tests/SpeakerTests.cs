/*
 * Tests the speaker pipeline in four groups. SpeakerEvidence enrols a name introduced by one
 * speaker and confirmed by another, and it cuts name-bearing excerpts. SpeakerNameValidator
 * accepts a proposed name only with a high-confidence quote that points at the right speaker.
 * VoiceRegroup, VoiceGroups, VoicePrint and VoiceFeatures regroup diarized turns by voice prints,
 * and SpeakerTurns labels transcript segments with a side and voice number. Small helpers build
 * inputs from short strings and flatten results into strings, so each case reads as one line of
 * expectations.
 */
using Telranex.Core.Processing;
using Xunit;

namespace Telranex.Tests;

public class SpeakerTests
{
    /// <summary>
    /// Each line is parsed as "X: text": the first character is the speaker and the text starts at
    /// index 3. Speaker labels must therefore be exactly one character followed by ": ". Both times
    /// are zero.
    /// </summary>
    static TranscriptSegment Say(string line) => new(0, 0, line[3..], line[..1]);

    /// <summary>
    /// Enrolled pairs are sorted by speaker and joined as "A=Name" with commas, so an empty string
    /// means nobody was enrolled.
    /// </summary>
    static string Enrolled(params string[] lines) => string.Join(",",
        SpeakerEvidence.Introductions(lines.Select(Say).ToArray()).Introductions
            .OrderBy(pair => pair.Key).Select(pair => pair.Key + "=" + pair.Value));

    // ---- Speaker evidence ----

    [Fact]
    public void IntroductionConfirmedByAnotherSpeakerIsEnrolled() =>
        Assert.Equal("A=Marco", Enrolled("A: Buongiorno a tutti, mi chiamo Marco.", "B: Grazie Marco, iniziamo."));

    /// <summary>
    /// The first argument is the expected Enrolled string; the remaining params are the transcript
    /// lines in order.
    /// </summary>
    [Theory]
    // Only another speaker's utterance confirms a name.
    [InlineData("", "A: Mi chiamo Marco.", "A: Marco, dicevo.")]
    // Two speakers with the same name both lose it.
    [InlineData("", "A: mi chiamo Marco", "B: mi chiamo Marco", "C: Ciao Marco")]
    // "sono" needs a first and last name.
    [InlineData("", "A: Sono Marco.", "B: Ciao Marco")]
    [InlineData("A=Marco", "A: Sono Marco Rossi.", "B: Ciao Marco")]
    // A mention is not an address; an opening vocative and the bare name are.
    [InlineData("", "A: my name is Marco", "B: ho visto Marco ieri")]
    [InlineData("A=Marco", "A: my name is Marco", "B: Ok. Marco, tocca a te")]
    [InlineData("A=Marco", "A: my name is Marco", "B: Marco?")]
    public void IntroductionRules(string expected, params string[] lines) =>
        Assert.Equal(expected, Enrolled(lines));

    [Fact]
    public void SpeakerWithTwoNamesIsAmbiguousAndNotEnrolled()
    {
        // Introductions returns the enrolled map and the ambiguous speakers. A speaker confirmed
        // under two different names goes only to the ambiguous list.
        var (enrolled, ambiguous) = SpeakerEvidence.Introductions(
            new[] { "A: mi chiamo Marco", "A: mi chiamo Luca", "B: Ciao Marco", "B: Ciao Luca" }.Select(Say).ToArray());
        Assert.Empty(enrolled);
        Assert.Equal(["A"], ambiguous);
    }

    /// <summary>
    /// MayName decides whether a text is worth searching for names. The third case is true from the
    /// introduction phrase alone, and the last shows that a capitalised word opening a new sentence
    /// is not enough.
    /// </summary>
    [Theory]
    [InlineData("ne parlo con Luca domani", true)]
    [InlineData("Paola, come va?", true)]
    [InlineData("my name is nobody", true)]
    [InlineData("Ciao, come va?", false)]
    [InlineData("oggi piove. Domani no", false)]
    public void MayName(string text, bool expected) => Assert.Equal(expected, SpeakerEvidence.MayName(text));

    [Fact]
    public void ExcerptKeepsHitsWithNeighboursAndMarksGaps()
    {
        (string, string)[] lines =
        [
            ("A", "Paola, hai visto?"), ("B", "uno"), ("A", "due"), ("B", "tre"),
            ("A", "quattro"), ("B", "ne parlo con Luca"), ("A", "sei"), ("B", "sette"),
        ];
        Assert.Equal("A: Paola, hai visto?\nB: uno\n…\nA: quattro\nB: ne parlo con Luca\nA: sei",
            SpeakerEvidence.Excerpt(lines));
        // A gap marker also opens an excerpt that does not start at line 0.
        Assert.Equal("…\nB: uno\nA: ne parlo con Luca\nB: tre", SpeakerEvidence.Excerpt(
            [("A", "zero"), ("B", "uno"), ("A", "ne parlo con Luca"), ("B", "tre")]));
        // A result with no hit gives null rather than an empty string, and so does an empty input.
        Assert.Null(SpeakerEvidence.Excerpt([("A", "niente qui"), ("B", "nemmeno qui")]));
        Assert.Null(SpeakerEvidence.Excerpt([]));
    }

    [Fact]
    public void ExcerptStopsAtTheCapWithWholeLines()
    {
        // MaximumCharacters of text plus the "B: " prefix is longer than the cap on its own.
        var huge = new string('x', SpeakerEvidence.MaximumCharacters);
        // The oversized line and every later line are dropped, never cut.
        Assert.Equal("A: Paola, ciao", SpeakerEvidence.Excerpt(
            [("A", "Paola, ciao"), ("B", huge), ("A", "Paola, ancora")]));
        // A line that brings the text exactly to the cap still fits.
        var first = "A: Paola, " + new string('y', 15989 - 10);
        // "A: Paola, " is 10 characters plus 15979 y's, 15989 in all, and Excerpt rebuilds the
        // same line from speaker and text. Adding "\n" and "B: 1234" brings the total to 15997.
        var excerpt = SpeakerEvidence.Excerpt([("A", first[3..]), ("B", "1234")]);
        Assert.Equal(15989 + 1 + 7, excerpt!.Length);
    }

    // ---- Name validation ----

    [Theory]
    [InlineData("high", "il budget del Q3", true)]
    [InlineData("HIGH", "Il Budget, del q3!", true)]
    [InlineData("medium", "il budget del Q3", false)]
    [InlineData("high", "Budget", false)]
    [InlineData("high", "budget chiuso", false)]
    [InlineData("high", "il budg", false)]
    public void AcceptQuote(string confidence, string quote, bool expected) =>
        Assert.Equal(expected, SpeakerNameValidator.Accept(confidence, quote, "Allora: il Budget del Q3 è chiuso."));

    /// <summary>
    /// The five-argument Accept checks that the quote occurs in the transcript, contains the name,
    /// and points at the given speaker. Self-identification points at the line's own speaker, and
    /// an address points at the next line's speaker when that speaker is someone else.
    /// </summary>
    [Theory]
    // Self-identification names the speaker who says it.
    [InlineData("sono Marco", "them 1: Buongiorno, sono Marco.\nthem 2: Benvenuto.", "them 1", true)]
    [InlineData("sono Marco", "them 1: Buongiorno, sono Marco.\nthem 2: Benvenuto.", "them 2", false)]
    [InlineData("I'm Marco", "them 1: Hi, I’m Marco.\nthem 2: Welcome.", "them 1", true)]
    // The quote has to carry the name, and has to be confident.
    [InlineData("Buongiorno sono", "them 1: Buongiorno, sono Marco.", "them 1", false)]
    // An address names whoever speaks next, when that is someone else.
    [InlineData("Grazie Marco", "them 1: Grazie Marco, a te.\nthem 2: Allora, i numeri.", "them 2", true)]
    [InlineData("Grazie Marco", "them 1: Grazie Marco, a te.\nthem 2: Allora, i numeri.", "them 1", false)]
    [InlineData("Marco, a te", "them 1: Bene. Marco, a te.\nthem 2: Allora.", "them 2", true)]
    [InlineData("Grazie Marco", "them 1: Grazie Marco, a te.\nthem 1: Dicevo.", "them 1", false)]
    [InlineData("Grazie Marco", "them 2: Prima.\nthem 1: Grazie Marco, a te.", "them 2", false)]
    // A mention is not an address.
    [InlineData("visto Marco", "them 1: ho visto Marco ieri.\nthem 2: Ah.", "them 2", false)]
    // A quote that points at two speakers supports neither.
    [InlineData("sono Marco", "them 1: sono Marco e basta.\nthem 3: sono Marco e basta.", "them 1", false)]
    public void AcceptIdentity(string quote, string transcript, string speaker, bool expected)
    {
        // The same inputs must all be refused at "low" confidence, whatever the high-confidence
        // result was.
        Assert.Equal(expected, SpeakerNameValidator.Accept("high", quote, transcript, speaker, "Marco"));
        Assert.False(SpeakerNameValidator.Accept("low", quote, transcript, speaker, "Marco"));
    }

    /// <summary>
    /// A one-letter name is refused even with a high-confidence self-introduction.
    /// </summary>
    [Fact]
    public void AcceptIdentityNeedsANameOfTwoLetters() =>
        Assert.False(SpeakerNameValidator.Accept("high", "sono M", "them 1: sono M davvero.", "them 1", "M"));

    // ---- Voice regrouping ----

    static readonly float[] A = [1, 0, 0], B = [0, 1, 0], C = [0, 0.8f, 0.6f], D = [0.1f, 0, 1];

    /// <summary>
    /// Pieces tiles the turns with the arguments 1000, 10000 and 100, as traced in
    /// PiecesTileTurnsAndKeepTheLongest, and prints holds one entry per piece. A null entry is a
    /// piece with no print; 0.7 is the merge threshold.
    /// </summary>
    static VoiceRegrouping Regroup(VoiceTurn[] turns, float[]?[] prints, bool preserve = false) =>
        VoiceRegroup.Regroup(turns, VoiceRegroup.Pieces(turns, 1000, 10000, 100), prints!, 0.7, preserve);

    [Fact]
    public void RegroupJoinsDiarizerVoicesBySound()
    {
        // Prints A, B, A put diarizer voices 0 and 2 together. Numbering starts at 1 by first
        // appearance, so voice 1 covers two 10 s turns, 20 s in all.
        var result = Regroup([new(0, 10000, 0), new(10000, 20000, 1), new(20000, 30000, 2)], [A, B, A]);
        Assert.Equal([new(0, 10000, 1), new(10000, 20000, 2), new(20000, 30000, 1)], result.Turns);
        Assert.Equal([1, 2], result.Voices.Keys.Order());
        Assert.Equal(20, result.Voices[1].Seconds);
        Assert.Empty(result.Unsure!);
    }

    /// <summary>
    /// The 20 s turn tiles into two 10 s pieces with prints A and B, so it is cut at 10000 ms into
    /// two voices.
    /// </summary>
    [Fact]
    public void RegroupCutsATurnWhereTheVoiceChanges() =>
        Assert.Equal([new(0, 10000, 1), new(10000, 20000, 2)], Regroup([new(0, 20000, 0)], [A, B]).Turns);

    /// <summary>
    /// With no prints the turns come back unchanged, with their original numbers. Unsure is null
    /// rather than empty, marking that no regrouping took place.
    /// </summary>
    [Fact]
    public void RegroupWithoutPrintsKeepsTheTurns()
    {
        VoiceTurn[] turns = [new(0, 10000, 4), new(10000, 20000, 7)];
        var result = Regroup(turns, [null, null]);
        Assert.Equal(turns, result.Turns);
        Assert.Empty(result.Voices);
        Assert.Null(result.Unsure);
    }

    [Fact]
    public void UnsurePiecesFollowTheirVoiceThenTheNearestCentreElseStandAlone()
    {
        // Against B, C has similarity 0.8, above the 0.7 threshold. D scores about 0.1 against A
        // and about 0.6 against C, so it joins nothing.
        VoiceTurn[] turns =
        [
            new(0, 10000, 0), new(10000, 20000, 1),
            new(20000, 22000, 0), // short, sounds like B, but its turn voice has a sure piece
            new(22000, 24000, 2), // short, no sure piece of its voice: nearest centre
            new(24000, 26000, 3), // short, like nothing: a voice of its own
        ];
        float[][] prints = [A, B, C, C, D];
        var folded = Regroup(turns, prints);
        // The first four turns become 1, 2, 1, 2: the third follows its own diarizer voice 0, and
        // the fourth follows the nearest centre, B.
        Assert.Equal([1, 2, 1, 2], folded.Turns.Take(4).Select(turn => turn.Voice));
        Assert.Equal([1, 2], folded.Voices.Keys.Order());
        Assert.Empty(folded.Unsure!);
        // Following a piece does not define the group.
        Assert.Equal(10, folded.Voices[2].Seconds);

        // With preserve, D's piece keeps a voice of its own, number 3, and that voice is listed as
        // unsure.
        var kept = Regroup(turns, prints, preserve: true);
        Assert.Equal([1, 2, 1, 2, 3], kept.Turns.Select(turn => turn.Voice));
        Assert.Equal([3], kept.Unsure!);
    }

    [Fact]
    public void GroupTooShortToBeAPersonIsFolded()
    {
        // The 30 s turn tiles into three 10 s pieces printed A, and the 3 s turn is one piece
        // printed B. A 3 s group is too short to be a person and is folded into voice 1.
        VoiceTurn[] turns = [new(0, 30000, 0), new(30000, 33000, 1)];
        float[][] prints = [A, A, A, B];
        var folded = Regroup(turns, prints);
        Assert.Equal([new(0, 30000, 1), new(30000, 33000, 1)], folded.Turns);
        // The single remaining voice counts 30 s, without the 3 s folded into it.
        Assert.Equal(30, Assert.Single(folded.Voices).Value.Seconds);

        Assert.Equal([1, 2], Regroup(turns, prints, preserve: true).Turns.Select(turn => turn.Voice));
    }

    [Fact]
    public void APieceIsSureWhenHalfOfItIsItsVoiceAloneElseEveryKeptGroupIsUnsure()
    {
        // Overlapping turns of another voice are counted once: 1500 ms shared of 4000 leaves it sure.
        Assert.Empty(Regroup([new(0, 4000, 0), new(1000, 2500, 1), new(1500, 2500, 1)], [A, B, B]).Unsure!);
        // 2500 ms shared: nothing is sure, and the kept group is unsure.
        var result = Regroup([new(0, 4000, 0), new(1000, 3000, 1), new(2000, 3500, 1)], [A, B, B]);
        // Here the other voice covers 1000 to 3500 ms, leaving only 1500 of 4000 ms to voice 0
        // alone. No piece is sure, every turn ends as voice 1, and that group is unsure.
        Assert.All(result.Turns, turn => Assert.Equal(1, turn.Voice));
        Assert.Equal([1], result.Unsure!);
    }

    [Fact]
    public void TurnsWithoutPrintsTakeANeighboursNumberUnlessTheyAreAPerson()
    {
        // The pieces are one each for turns 0, 1, 3 and 4 and two 6 s pieces for turn 5; the 500
        // ms turn gets none. That gives the six print slots below.
        VoiceTurn[] turns =
        [
            new(0, 10000, 0), new(10000, 20000, 1),
            new(20000, 20500, 0), // no piece: the nearest piece of its own voice
            new(21000, 27000, 2), new(27000, 33000, 2), // unprinted, two turns, 12 s: kept apart
            new(33000, 45000, 3), // unprinted, one turn: the nearest piece
        ];
        var result = Regroup(turns, [A, B, null, null, null, null]);
        // Number 3 appears in the turns but not in Voices, whose keys cover only the printed
        // groups 1 and 2.
        Assert.Equal([1, 2, 1, 3, 3, 2], result.Turns.Select(turn => turn.Voice));
        Assert.Equal([1, 2], result.Voices.Keys.Order());
    }

    [Fact]
    public void PiecesTileTurnsAndKeepTheLongest()
    {
        // The 25 s turn is split into three equal pieces of about 8.3 s each, the 500 ms turn is
        // dropped, and the 4 s turn stays whole.
        VoiceTurn[] turns = [new(0, 25000, 0), new(25000, 25500, 1), new(30000, 34000, 2)];
        Assert.Equal(
            [new(new(0, 8333), 0), new(new(8333, 16666), 0), new(new(16666, 25000), 0), new(new(30000, 34000), 2)],
            VoiceRegroup.Pieces(turns, 1000, 10000, 100));
        // With a limit of 2 the longest pieces survive: 16666 to 25000 (8334 ms) and the first
        // 8333 ms piece. The 4000 ms piece is dropped, and the result stays in time order.
        Assert.Equal([new(new(0, 8333), 0), new(new(16666, 25000), 0)], VoiceRegroup.Pieces(turns, 1000, 10000, 2));
    }

    /// <summary>
    /// The arguments are a group's seconds and the total seconds. 6 of 300 is a person while 5.9 of
    /// 300 is not, and 10 of 1000 is one too.
    /// </summary>
    [Theory]
    [InlineData(10, 1000, true)]
    [InlineData(4, 100, true)]
    [InlineData(6, 300, true)]
    [InlineData(5.9, 300, false)]
    [InlineData(3.9, 0, false)]
    public void IsPerson(double seconds, double all, bool expected) =>
        Assert.Equal(expected, VoiceRegroup.IsPerson(seconds, all));

    [Fact]
    public void ClusterMergesAtTheThresholdAndNumbersByFirstAppearance()
    {
        // P gives every print a weight of 1 s unless one is passed.
        VoicePrint P(float[] vector, double seconds = 1) => new(vector, seconds);
        // At 0.9 the repeated A joins group 0, while D, at about 0.1 against A, starts group 2
        // after B.
        Assert.Equal([0, 1, 0, 2], VoiceGroups.Cluster([P(A), P(B), P(A), P(D)], 0.9));
        float[] near = [0.5f, 0.8f, 0];
        // Using the exact similarity as the threshold still merges the two, so a tie counts as a
        // match.
        Assert.Equal([0, 0], VoiceGroups.Cluster([P(A), P(near)], VoicePrint.Similarity(A, near)));
        // Linkage is weighted by seconds: (3·0.8 + 1·0.4) / 4 = 0.7 reaches 0.65, a plain mean (0.6) would not.
        float[] y = [0.85f, 0.5268f, 0], z = [0.8f, -0.5315f, 0.2783f];
        Assert.Equal([0, 0, 0], VoiceGroups.Cluster([P(A, 3), P(y), P(z)], 0.65));
        // With the weights swapped the link is (1·0.8 + 3·0.4) / 4 = 0.5, below 0.65, so z starts
        // a new group.
        Assert.Equal([0, 0, 1], VoiceGroups.Cluster([P(A, 1), P(y, 3), P(z)], 0.65));
    }

    [Fact]
    public void PrintSimilarityAndAverage()
    {
        // Prints of different lengths score 0, a zero vector scores 0, and opposite directions
        // give -1 whatever the lengths.
        Assert.Equal(0, VoicePrint.Similarity([1, 0], [1, 0, 0]));
        Assert.Equal(0, VoicePrint.Similarity([0, 0], [1, 0]));
        Assert.Equal(-1, VoicePrint.Similarity([1, 0], [-2, 0]), 6);
        // Direction weighted by seconds, not loudness; zero and wrong-length prints are left out.
        var average = VoicePrint.Average([new([10, 0], 1), new([0, 1], 3), new([0, 0], 5), new([1, 0, 0], 5)]);
        Assert.Equal(4, average.Seconds);
        Assert.Equal(1, VoicePrint.Similarity(average.Vector, [1, 3]), 6);
    }

    [Fact]
    public void FeaturesFollowTheSpectrumNotLevelOrOffset()
    {
        // The cases fit a frame of 400 samples plus one more frame per further 160 samples: 560
        // samples give 2 frames.
        Assert.Equal([0, 1, 1, 2], new[] { 399, 400, 559, 560 }.Select(VoiceFeatures.Frames));
        Assert.Empty(VoiceFeatures.Compute(new float[399]));

        // The input is 8000 samples at 16 kHz, 500 Hz in the first half and 3000 Hz in the second,
        // at amplitude 0.3.
        var samples = Enumerable.Range(0, 8000).Select(index =>
            (float)(0.3 * Math.Sin(2 * Math.PI * (index < 4000 ? 500 : 3000) * index / 16000.0))).ToArray();
        var features = VoiceFeatures.Compute(samples);
        var frames = VoiceFeatures.Frames(samples.Length);
        Assert.Equal(frames * VoiceFeatures.Bands, features.Length);
        int Loudest(int frame) => Enumerable.Range(0, VoiceFeatures.Bands).MaxBy(band => features[frame * VoiceFeatures.Bands + band]);
        // The loudest band rises from the first frame to the last, so band indices run from low to
        // high frequency.
        Assert.True(Loudest(0) < Loudest(frames - 1));
        // Each band's mean over the phrase is removed.
        Assert.All(Enumerable.Range(0, VoiceFeatures.Bands), band =>
            Assert.Equal(0, Enumerable.Range(0, frames).Average(frame => features[frame * VoiceFeatures.Bands + band]), 3));
        // Doubling the signal and adding an offset leaves every feature within 0.01.
        var louder = VoiceFeatures.Compute(samples.Select(value => 2 * value + 0.1f).ToArray());
        Assert.All(Enumerable.Range(0, features.Length), index => Assert.Equal(features[index], louder[index], 0.01));
    }

    // ---- Speaker turns ----

    static TimedWord W(string text, long start, long end) => new(start, end, text);

    [Fact]
    public void LabelSplitsASegmentAtTheVoiceChange()
    {
        // The segment holds four 5 s words. Word c (11000 to 16000 ms) lies mostly in the voice 2
        // turn, so the split falls between b and c, and each piece keeps its two words.
        var segment = new TranscriptSegment(1000, 21000, "a b c d", "them",
            [W("a", 1000, 6000), W("b", 6000, 11000), W("c", 11000, 16000), W("d", 16000, 21000)]);
        var labelled = SpeakerTurns.Label([segment], [new(0, 10000, 1), new(10000, 20000, 2)], "them", 1000);
        Assert.Equal([(1000L, 11000L, "a b", "them 1"), (11000L, 21000L, "c d", "them 2")],
            labelled.Select(piece => (piece.StartMs, piece.EndMs, piece.Text, piece.Speaker!)));
        Assert.All(labelled, piece => Assert.Equal(2, piece.Words!.Length));
    }

    [Fact]
    public void WithoutWordTimingShortRunsAreAbsorbed()
    {
        // Without word timing the five words share the 15 s evenly, 3 s each. That puts ddd alone
        // in voice 2's turn from 9000 to 12000 ms, and by default that one-word run is absorbed.
        VoiceTurn[] turns = [new(0, 9000, 1), new(9000, 12000, 2), new(12000, 30000, 1)];
        TranscriptSegment[] middle = [new(0, 15000, "aaa bbb ccc ddd eee")];
        Assert.Equal(["them 1: aaa bbb ccc ddd eee"], Show(SpeakerTurns.Label(middle, turns, "them")));
        Assert.Equal(["them 1: aaa bbb ccc", "them 2: ddd", "them 1: eee"],
            Show(SpeakerTurns.Label(middle, turns, "them", preserveShortVoices: true)));
        // A leading short run joins the following voice.
        TranscriptSegment[] leading = [new(9000, 24000, "aaa bbb ccc ddd eee")];
        // Shifted to start at 9000 ms, aaa is the only word in voice 2 and is absorbed into the
        // voice 1 run that follows.
        Assert.Equal(["them 1: aaa bbb ccc ddd eee"], Show(SpeakerTurns.Label(leading, turns, "them")));
    }

    /// <summary>
    /// Each segment becomes "speaker: text", so a null speaker shows as ": text".
    /// </summary>
    static string[] Show(IEnumerable<TranscriptSegment> segments) =>
        [.. segments.Select(segment => segment.Speaker + ": " + segment.Text)];

    [Fact]
    public void ShortVoicesTakeTheMainVoice()
    {
        TranscriptSegment[] segments =
            [new(0, 10000, "ciao", null, [W("ciao", 0, 10000)]), new(10000, 12000, "sì", null, [W("sì", 10000, 12000)])];
        VoiceTurn[] turns = [new(0, 10000, 1), new(10000, 12000, 2)];
        // The 2 s voice 2 takes the main voice by default, and passing true as the fifth argument
        // keeps it apart.
        Assert.Equal(["them 1: ciao", "them 1: sì"], Show(SpeakerTurns.Label(segments, turns, "them")));
        Assert.Equal(["them 1: ciao", "them 2: sì"], Show(SpeakerTurns.Label(segments, turns, "them", 0, true)));
    }

    [Fact]
    public void VoiceAtPrefersTheCurrentSpeakerThenTheNearestTurn()
    {
        TranscriptSegment One(string text, long start, long end) => new(start, end, text, null, [W(text, start, end)]);
        TranscriptSegment[] segments =
        [
            One("a", 1000, 3000), One("b", 6000, 8000), // b lies in two turns: the current voice stays
            One("c", 11000, 13000), One("d", 16000, 19000), // d lies between two turns, equally far
            new(21000, 25000, ""), // no words: placed by its midpoint
        ];
        // The turns are given out of order and overlap. b (6000 to 8000 ms) lies in turns 1 and 2
        // and keeps voice 1. d (16000 to 19000 ms) is 1000 ms from both turn 2 and turn 3 and
        // keeps voice 2. The wordless segment's midpoint, 23000 ms, falls in turn 3.
        VoiceTurn[] turns = [new(20000, 30000, 3), new(5000, 15000, 2), new(0, 10000, 1)];
        Assert.Equal(["them 1: a", "them 1: b", "them 2: c", "them 2: d", "them 3: "],
            Show(SpeakerTurns.Label(segments, turns, "them", 0, true)));
    }

    [Fact]
    public void WithoutUsableTurnsSegmentsCarryTheSide()
    {
        TranscriptSegment[] segments = [new(0, 1000, "ciao")];
        // Both turns have zero or negative length, so segments carry only the side, and an empty
        // side leaves just ": ".
        VoiceTurn[] turns = [new(5, 5, 1), new(10, 3, 2)];
        Assert.Equal(["them: ciao"], Show(SpeakerTurns.Label(segments, turns, "them")));
        Assert.Equal([": ciao"], Show(SpeakerTurns.Label(segments, turns, "")));
    }
}
