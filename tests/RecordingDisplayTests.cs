/*
 * Unit tests for the display and decision helpers, with no files or devices involved. They cover
 * filler and agreement hiding in transcripts, speech ranges computed from per-frame loudness,
 * call-app process matching and the monitored list, the recording clock and labels, the
 * language-pass switches, and the CPU transcription gate. Each section builds its input inline, so
 * the worked numbers in the assertions record the rules the helpers keep.
 */
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;
using Xunit;

namespace Telranex.Tests;

public class RecordingDisplayTests
{
    // The interface language is process-wide, so a label may read in either language.
    static void Says(string actual, string english, string italian) => Assert.Contains(actual, new[] { english, italian });

    /// <summary>
    /// Start and end are in milliseconds; the speaker may be null when it is unknown.
    /// </summary>
    static TranscriptSegment Seg(long start, long end, string text, string? speaker) => new(start, end, text, speaker);

    // ---- Filler removal ----

    [Fact]
    public void Without_drops_fillers_and_agreement_said_over_the_speaker()
    {
        // The filler from B falls inside A's turn. B's agreement starts 200 ms after A's turn ends
        // and is followed by A resuming. Both are dropped, leaving only A's two turns.
        var talk = Seg(0, 10000, "Allora, il piano è questo", "A");
        var filler = Seg(3000, 3500, "Mhm.", "B");
        var assent = Seg(10200, 10600, "Sì, esatto", "B");
        var resume = Seg(11000, 15000, "e poi lo mandiamo", "A");
        Assert.Equal(new[] { talk, resume }, TranscriptFillers.Without([talk, filler, assent, resume]));

        // Nothing hidden: the same list instance comes back.
        IReadOnlyList<TranscriptSegment> plain = [talk, resume];
        Assert.Same(plain, TranscriptFillers.Without(plain));
    }

    /// <summary>
    /// Sounds alone are hidden even with no speaker. Single letters, a sound followed by a real
    /// word, and empty text are kept.
    /// </summary>
    [Theory]
    [InlineData("Mhm.", true)]
    [InlineData("uh, hmm...", true)]
    [InlineData("Ehm", true)]
    [InlineData("eee", true)]
    [InlineData("Huh", true)]
    [InlineData("a", false)]
    [InlineData("e", false)]
    [InlineData("o", false)]
    [InlineData("mhm no", false)]
    [InlineData("", false)]
    public void Sounds_alone_are_hidden_whoever_speaks(string text, bool hidden)
        => Assert.Equal([hidden], TranscriptFillers.Hidden([Seg(0, 500, text, null)]));

    /// <summary>
    /// B's reply sits between two turns of A. Short plain assents are hidden. A reply that goes on
    /// with more words, a question, or four repeated words is kept.
    /// </summary>
    [Theory]
    [InlineData("Sì sì sì", true)]
    [InlineData("Sì, esatto", true)]
    [InlineData("mhm, ok", true)]
    [InlineData("Vabbè", true)]
    [InlineData("Sì, ma aspetta", false)]
    [InlineData("Ok?", false)]
    [InlineData("sì sì sì sì", false)]
    public void Only_short_plain_agreement_counts(string text, bool hidden)
    {
        var hiddenFlags = TranscriptFillers.Hidden(
            [Seg(0, 10000, "Ti spiego come funziona", "A"), Seg(10200, 10600, text, "B"), Seg(11000, 12000, "Quindi", "A")]);
        Assert.Equal([false, hidden, false], hiddenFlags);
    }

    /// <summary>
    /// Tells whether the second segment, the agreement in each case below, is hidden.
    /// </summary>
    static bool AssentHidden(params TranscriptSegment[] segments) => TranscriptFillers.Hidden(segments)[1];

    [Fact]
    public void Agreement_is_hidden_only_when_said_over_another_known_speaker()
    {
        var yes = Seg(10200, 10600, "sì", "B");
        var resume = Seg(11000, 12000, "dunque", "A");
        // Hidden when B agrees during A's talk and A resumes. Kept when the surrounding turns are
        // B's own, or when the speakers are unknown (null).
        Assert.True(AssentHidden(Seg(0, 10000, "parlo io", "A"), yes, resume));
        Assert.False(AssentHidden(Seg(0, 10000, "parlo io", "B"), yes, Seg(11000, 12000, "dunque", "B")));
        Assert.False(AssentHidden(Seg(0, 10000, "parlo io", null), yes, resume with { Speaker = null }));
        // A question asked for the answer: the agreement is a turn of its own.
        Assert.False(AssentHidden(Seg(0, 10000, "va bene?", "A"), yes, resume));
    }

    [Fact]
    public void Agreement_timing_overlap_or_prompt_resumption()
    {
        var talk = Seg(0, 10000, "parlo io", "A");
        // Overlapping by more than 500 ms hides it even with nothing after.
        Assert.True(AssentHidden(talk, Seg(9499, 9800, "sì", "B")));
        Assert.False(AssentHidden(talk, Seg(9500, 9800, "sì", "B")));
        // Resumption is measured from the end of the previous turn, up to 4 s.
        Assert.True(AssentHidden(talk, Seg(10200, 10600, "sì", "B"), Seg(14000, 15000, "dunque", "A")));
        Assert.False(AssentHidden(talk, Seg(10200, 10600, "sì", "B"), Seg(14001, 15000, "dunque", "A")));
        // The first later real turn decides; fillers in between are skipped.
        Assert.True(AssentHidden(talk, Seg(10200, 10600, "sì", "B"), Seg(10700, 10800, "mhm", "C"), Seg(11000, 12000, "dunque", "A")));
        Assert.False(AssentHidden(talk, Seg(10200, 10600, "sì", "B"), Seg(10700, 10800, "allora", "C"), Seg(11000, 12000, "dunque", "A")));
    }

    [Fact]
    public void Hidden_and_empty_segments_never_become_the_previous_turn()
    {
        var talk = Seg(0, 10000, "parlo io", "A");
        var resume = Seg(11000, 12000, "dunque", "A");
        // The hidden mhm, the blank segment and the hidden overlapped ok are never taken as the
        // turn before sì. The agreement is therefore measured against A's turn and is hidden each
        // time. The blank segment itself is not flagged.
        Assert.Equal([false, true, true, false],
            TranscriptFillers.Hidden([talk, Seg(10100, 10200, "mhm", "B"), Seg(10200, 10600, "sì", "B"), resume]));
        Assert.Equal([false, false, true, false],
            TranscriptFillers.Hidden([talk, Seg(10100, 10200, " ", "B"), Seg(10200, 10600, "sì", "B"), resume]));
        Assert.Equal([false, true, true, false],
            TranscriptFillers.Hidden([talk, Seg(9000, 9400, "ok", "B"), Seg(10200, 10600, "sì", "B"), resume]));
    }

    // ---- Speech activity ranges ----

    static double[] Frames(int count, double db) => Enumerable.Repeat(db, count).ToArray();

    [Fact]
    public void Ranges_find_a_loud_run_and_pad_it()
    {
        // Frames are 20 ms, so frames 50–59 cover 1000–1200 ms. Padding of 400 ms on each side
        // gives 600–1600. The second argument, 30000, is the longest range allowed, in
        // milliseconds.
        var frames = Frames(200, -90);
        for (var i = 50; i < 60; i++) frames[i] = -20;
        Assert.Equal([new SpeechRange(600, 1600)], SpeechActivity.Ranges(frames, 30000));
    }

    /// <summary>
    /// RMS in dBFS: 1.0 gives 0, and 0.1 gives 20·log10(0.1) = −20. Silence, no samples at all, and
    /// 0.000005 (about −106 dB) are all floored at −100.
    /// </summary>
    [Theory]
    [InlineData(0f, 0, -100)]
    [InlineData(0f, 320, -100)]
    [InlineData(0.000005f, 320, -100)]
    [InlineData(1f, 320, 0)]
    [InlineData(0.1f, 320, -20)]
    public void FrameDb_is_rms_in_dbfs(float sample, int count, double db)
        => Assert.Equal(db, SpeechActivity.FrameDb(Enumerable.Repeat(sample, count).ToArray()), 6);

    [Fact]
    public void Threshold_is_the_quietest_decile_plus_margin_within_bounds()
    {
        // The quietest tenth plus 10 dB: −65 gives −55. For −80, adding 10 would give −70, which
        // is raised to a floor of −62. For −30, the result is capped at CeilingDb.
        Assert.Equal(-55, SpeechActivity.Threshold(Frames(10, -65)));
        Assert.Equal(-62, SpeechActivity.Threshold(Frames(10, -80)));
        Assert.Equal(SpeechActivity.CeilingDb, SpeechActivity.Threshold(Frames(10, -30)));
        // Ten frames use the quietest; eleven use the second quietest.
        double[] ten = [-65, -60, -60, -60, -60, -60, -60, -60, -60, -60];
        Assert.Equal(-55, SpeechActivity.Threshold(ten));
        // Adding −70 makes eleven frames, so the second quietest frame (−65) is used, and the
        // result stays −55.
        Assert.Equal(-55, SpeechActivity.Threshold([-70, .. ten]));
    }

    [Fact]
    public void Ranges_need_two_loud_frames_and_close_at_the_end()
    {
        // Frame 100 alone is a single loud frame and yields nothing. Frames 200–201 cover
        // 4000–4040 ms, padded to 3600–4440. Frames 498–499 reach the end of the audio at 10000
        // ms, so that range is closed there and its padding is clamped.
        var frames = Frames(500, -90);
        frames[100] = -20;
        frames[200] = frames[201] = -20;
        frames[498] = frames[499] = -20;
        Assert.Equal([new SpeechRange(3600, 4440), new SpeechRange(9560, 10000)], SpeechActivity.Ranges(frames, 30000));
        Assert.Empty(SpeechActivity.Ranges([], 1));
    }

    [Fact]
    public void Maximum_must_leave_room_for_two_cut_searches()
    {
        // A maximum below 20000 ms is rejected by both Ranges and Shape; exactly 20000 is
        // accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => SpeechActivity.Ranges(Frames(10, -90), 19999));
        Assert.Throws<ArgumentOutOfRangeException>(() => SpeechActivity.Shape([], Frames(10, -90), 19999));
        Assert.Empty(SpeechActivity.Shape([], Frames(10, -90), 20000));
    }

    [Fact]
    public void Shape_pads_within_the_audio_merges_close_ranges_and_drops_reversed()
    {
        var frames = Frames(1000, -90); // 20 s of audio
        SpeechRange[] speech =
        [
            new(19900, 19950),  // padding clamped to the audio end
            new(5000, 4000),    // still reversed after padding: dropped
            new(100, 200),      // padding clamped to zero
            new(2500, 2600),    // 1500 ms after the padded previous range: merged
            new(10000, 11000),
            new(13301, 13400),  // 1501 ms after padding: kept apart
        ];
        // Padding is 400 ms on each side. The range 100–200 becomes 0–600 after clamping, and
        // 2500–2600 becomes 2100–3000; their 1500 ms gap merges them into 0–3000. The gap 12901 −
        // 11400 = 1501 keeps the last pair apart.
        Assert.Equal(
            [new SpeechRange(0, 3000), new SpeechRange(9600, 11400), new SpeechRange(12901, 13800), new SpeechRange(19500, 20000)],
            SpeechActivity.Shape(speech, frames, 30000));
    }

    [Fact]
    public void Shape_cuts_long_speech_at_the_quietest_latest_frame_before_the_limit()
    {
        var frames = Frames(3000, -30); // 60 s
        frames[1200] = -90;             // 24 s: inside the first search window
        frames[900] = -95;              // 18 s: quieter but before the window
        // Cuts fall mid-frame: frame 1200 spans 24000–24020 ms, so the first cut is at 24010.
        // Frame 900 is ignored because it lies outside the window. With every later frame equally
        // loud, the latest frame before 24010 + 30000 wins: frame 2699, at 53990. That leaves 6010
        // ms for the last piece.
        Assert.Equal(
            [new SpeechRange(0, 24010), new SpeechRange(24010, 53990), new SpeechRange(53990, 60000)],
            SpeechActivity.Shape([new SpeechRange(0, 60000)], frames, 30000));
    }

    // ---- Call-app matching ----

    [Fact]
    public void Default_settings_monitor_call_apps_by_any_path()
    {
        var settings = new AutoRecordSettings();
        var matcher = new CallProcessMatcher(settings.CallProcesses, settings.IgnoreProcesses);
        // One default call app is matched by its full path and another by its bare, upper-case
        // name without .exe. The configured spelling, with .exe, is what comes back.
        Assert.Equal("Zoom.exe", matcher.Match(@"C:\Users\me\AppData\Roaming\Zoom\bin\Zoom.exe"));
        Assert.Equal("ms-teams.exe", matcher.Match("MS-TEAMS"));
        Assert.Null(matcher.Match("notepad.exe"));
    }

    /// <summary>
    /// Spaces are trimmed, and the folder and a final .exe in any case are dropped. Only an ending
    /// of exactly .exe is removed, and a path ending in a separator gives an empty name.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Apps\Tool.exe", "Tool")]
    [InlineData(" C:/Apps/Zoom.EXE ", "Zoom")]
    [InlineData("Tool.exe.bak", "Tool.exe.bak")]
    [InlineData(@"C:\Apps\", "")]
    public void Normalize_keeps_the_bare_file_name(string process, string name)
        => Assert.Equal(name, CallProcessMatcher.Normalize(process));

    [Fact]
    public void Matcher_rules_spelling_ignores_and_wildcard()
    {
        // Case duplicates do not throw; the first configured spelling is returned.
        var matcher = new CallProcessMatcher(["ZOOM.exe", @"D:\zoom.exe", "Telranex.exe", "Slack"], ["slack.exe"]);
        Assert.Equal("ZOOM.exe", matcher.Match("zoom"));
        // The ignore list and the program itself win over the call list.
        Assert.Null(matcher.Match("Slack.exe"));
        Assert.Null(matcher.Match("Telranex.exe"));
        Assert.Null(matcher.Match("  "));

        // No named call process: everything not ignored matches.
        var any = new CallProcessMatcher([@"C:\Apps\"], ["slack"]);
        // The only call entry normalizes to an empty name, so this matcher names no call process,
        // while the ignore list and the program itself still exclude.
        Assert.Equal("notepad.exe", any.Match(@"C:\Windows\notepad.exe"));
        Assert.Null(any.Match("Slack.exe"));
        Assert.Null(any.Match("telranex"));
    }

    [Fact]
    public void SetMonitored_moves_every_spelling_to_one_list()
    {
        var settings = new AutoRecordSettings { CallProcesses = ["Zoom.exe", @"C:\Zoom\zoom.exe", "slack.exe"], IgnoreProcesses = ["ZOOM"] };
        // Unmonitoring removes both spellings of the app from the call list and replaces the old
        // ignore entry with the spelling given, so the app no longer matches.
        settings.SetMonitored("zoom.exe", false);
        Assert.Equal(["slack.exe"], settings.CallProcesses);
        Assert.Equal(["zoom.exe"], settings.IgnoreProcesses);
        Assert.Null(new CallProcessMatcher(settings.CallProcesses, settings.IgnoreProcesses).Match("Zoom.exe"));

        // Monitoring again by full path clears it from the ignore list and appends that path. A
        // bare name then matches the path and comes back as the file name with .exe.
        settings.SetMonitored(@"C:\Zoom\Zoom.exe", true);
        Assert.Equal(["slack.exe", @"C:\Zoom\Zoom.exe"], settings.CallProcesses);
        Assert.Empty(settings.IgnoreProcesses);
        Assert.Equal("Zoom.exe", new CallProcessMatcher(settings.CallProcesses, settings.IgnoreProcesses).Match("zoom"));
    }

    // ---- Recording clock and labels ----

    [Theory]
    [InlineData(65, "1:05")]
    [InlineData(0, "0:00")]
    [InlineData(-5, "0:00")]
    [InlineData(3599, "59:59")]
    [InlineData(3600, "1:00:00")]
    [InlineData(3725, "1:02:05")]
    [InlineData(26 * 3600, "26:00:00")]
    public void Clock(int seconds, string shown) => Assert.Equal(shown, RecordingDisplay.Clock(TimeSpan.FromSeconds(seconds)));

    /// <summary>
    /// A fixed start time for the recording states below, so elapsed times can be computed by hand.
    /// </summary>
    static readonly DateTimeOffset Ten = new(2025, 1, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Paused_recording_shows_its_clock_and_resume()
    {
        var state = new RecordingState(true, true, Ten, "dir", SessionTrigger.Manual, null,
            PausedAt: Ten.AddMinutes(8), PausedFor: TimeSpan.FromMinutes(1));
        // Started at 10:00, paused at 10:08 with one minute of earlier pauses; at 10:10 the clock
        // shows 8 − 1 = 7 minutes, because the time after 10:08 is not counted.
        var display = RecordingDisplay.From(state, state.Elapsed(Ten.AddMinutes(10)));
        Assert.Equal("7:00", display.Elapsed);
        Assert.True(display.CanPause);
        Says(display.Heading, "paused", "in pausa");
        Says(display.PauseAction, "Resume", "Riprendi");
        Says(display.RecordAction, "Stop recording", "Interrompi");

        Says(RecordingDisplay.From(state with { IsPaused = false }, TimeSpan.Zero).PauseAction, "Pause", "Pausa");
        // A ready state shows no clock even when given an elapsed time, and it cannot pause.
        var ready = RecordingDisplay.From(RecordingState.Ready, TimeSpan.FromMinutes(3));
        Assert.False(ready.CanPause);
        Assert.Equal("", ready.Elapsed);
        Says(ready.RecordAction, "Start recording", "Avvia registrazione");
    }

    [Fact]
    public void Elapsed_subtracts_only_pauses_that_have_begun()
    {
        var state = new RecordingState(true, false, Ten, "dir", SessionTrigger.Manual, null, PausedFor: TimeSpan.FromMinutes(1));
        Assert.Equal(TimeSpan.Zero, RecordingState.Ready.Elapsed(Ten));
        // A stale PausedAt while not paused is not subtracted.
        Assert.Equal(TimeSpan.FromMinutes(9), (state with { PausedAt = Ten.AddMinutes(2) }).Elapsed(Ten.AddMinutes(10)));
        // A pause stamped after now adds nothing.
        Assert.Equal(TimeSpan.FromMinutes(9), (state with { IsPaused = true, PausedAt = Ten.AddMinutes(11) }).Elapsed(Ten.AddMinutes(10)));
        // Never negative.
        Assert.Equal(TimeSpan.Zero, state.Elapsed(Ten.AddSeconds(30)));
    }

    /// <summary>
    /// Manual starts ignore the process. Automatic starts use the saved name when it isn't blank,
    /// otherwise a display name known for the process, otherwise the bare file name. With neither a
    /// process nor a name, the text just says automatic.
    /// </summary>
    [Theory]
    [InlineData(SessionTrigger.Manual, "chrome.exe", null, "Started manually")]
    [InlineData(SessionTrigger.Automatic, @"C:\Google\CHROME.exe", null, "Started automatically by Chrome")]
    [InlineData(SessionTrigger.Automatic, "ms-teams", " ", "Started automatically by Microsoft Teams")]
    [InlineData(SessionTrigger.Automatic, "zoom.exe", "My Zoom", "Started automatically by My Zoom")]
    [InlineData(SessionTrigger.Automatic, @"C:\Tools\Dialer.exe", null, "Started automatically by Dialer")]
    [InlineData(SessionTrigger.Automatic, null, "", "Started automatically")]
    public void StartReason_names_the_app(SessionTrigger trigger, string? process, string? savedName, string english)
    {
        var state = new RecordingState(true, false, Ten, "dir", trigger, process, savedName);
        // The longer phrase is replaced before the shorter one, so that Started automatically by
        // is never left half-translated.
        var italian = english.Replace("Started manually", "avviata manualmente")
            .Replace("Started automatically by", "Avviata in automatico da").Replace("Started automatically", "Avviata in automatico");
        Says(RecordingDisplay.StartReason(state), english, italian);
    }

    // ---- Language pass switch ----

    [Theory]
    [InlineData(EgressPurpose.Summary, true, false, true)]
    [InlineData(EgressPurpose.Summary, false, true, false)]
    [InlineData(EgressPurpose.SpeakerNames, true, true, true)]
    [InlineData(EgressPurpose.SpeakerNames, true, false, false)]
    [InlineData(EgressPurpose.SpeakerNames, false, true, false)]
    public void Language_pass_needs_summary_and_its_own_switch(EgressPurpose purpose, bool summary, bool names, bool enabled)
    {
        // Summary follows its own switch; speaker naming needs both its own switch and summaries
        // turned on.
        var settings = new AppSettings { Summary = { Enabled = summary }, SpeakerNames = { Enabled = names } };
        Assert.Equal(enabled, LanguagePasses.Enabled(purpose, settings));
    }

    // ---- CPU transcription gate ----

    [Fact]
    public async Task Gate_admits_one_batch_at_a_time()
    {
        var gate = new CpuTranscriptionGate();
        var first = await gate.EnterBatchAsync(CancellationToken.None);
        var second = gate.EnterBatchAsync(CancellationToken.None);
        // While the first lease is held, the second entry keeps waiting.
        Assert.False(second.IsCompleted);

        // A double dispose releases once.
        first.Dispose();
        first.Dispose();
        // Disposing the first lease twice frees only one slot: the second entrant gets it, and the
        // third still waits.
        var secondLease = await second.WaitAsync(TimeSpan.FromSeconds(5));
        using var cancel = new CancellationTokenSource();
        var third = gate.EnterBatchAsync(cancel.Token);
        Assert.False(third.IsCompleted);

        // A cancelled wait throws and takes no slot.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);
        secondLease.Dispose();
        // Once the second lease is released, a new entry completes at once, which shows that the
        // cancelled wait holds no slot.
        Assert.True(gate.EnterBatchAsync(CancellationToken.None).IsCompletedSuccessfully);
    }
}
