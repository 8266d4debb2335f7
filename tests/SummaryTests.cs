/*
 * Exercises the summary helpers through their public static calls. SummaryExtraction parses a
 * model's JSON answer, checks each item against a timestamped transcript, adds spoken promises,
 * builds and applies a second-look pass, merges parts and renders Markdown. SummaryCitations
 * removes timestamps that no transcript line backs, and SummaryChunker splits transcripts within a
 * size budget. SummaryModelChoice and SummaryTemplate cover model selection, its saved file and
 * prompt text. Transcripts here are lines opening with a bracketed time, sometimes bolded, then a
 * speaker and what was said.
 */
using Telranex.Core.Processing;
using Xunit;

namespace Telranex.Tests;

public class SummaryTests
{
    /// <summary>
    /// Fills every collection left null with an empty list, so each test names only the parts it
    /// checks; arguments go in the record's order: context, key points, decisions, actions, open
    /// questions.
    /// </summary>
    private static SummaryFacts Facts(
        IReadOnlyList<SummaryDecision>? decisions = null, IReadOnlyList<SummaryAction>? actions = null,
        IReadOnlyList<SummaryQuestion>? open = null, IReadOnlyList<string>? keyPoints = null, string context = "") =>
        new(context, keyPoints ?? [], decisions ?? [], actions ?? [], open ?? []);

    /// <summary>
    /// Casting Deadline to string? gives the tuple the same element types as expected rows that are
    /// written with a null deadline.
    /// </summary>
    private static IEnumerable<(string, string, string?, string)> Rows(IEnumerable<SummaryAction> actions) =>
        actions.Select(a => (a.Owner, a.Task, (string?)a.Deadline, a.Time));

    // --- SummaryExtraction ---

    [Fact]
    public void Extraction_ParsesChecksAndRendersTheModelsAnswer()
    {
        const string transcript = "[00:10] Laura: Good morning everyone.\n[00:20] Marco: We agreed the site goes online on Friday.\n"
            + "[00:30] Laura: Marco will send the report by Monday.\n[00:40] Anna: Who pays for hosting?";
        // The JSON sits between prose on both sides, so Parse has to find the object inside the
        // text; people, topics and takeaway are empty and produce no sections below.
        const string answer = """
            Sure: {"context":"Launch meeting.","key_points":[{"title":"Launch:","text":"Site online Friday"}],
             "decisions":[{"time":"00:20","quote":"the site goes online on Friday","text":"The site goes online on Friday."}],
             "actions":[{"time":"00:30","quote":"Marco will send the report","owner":"Marco","task":"Send the report","deadline":"by Monday"}],
             "open_questions":[{"time":"00:40","text":"Who pays for hosting?"}],"people":[],"topics":[],"takeaway":""} done
            """;
        // Every item survives Checked because each quote is said on the line its time opens.
        var facts = SummaryExtraction.Checked(SummaryExtraction.Parse(answer)!, transcript);
        // The trace shows what Render does: the title "Launch:" becomes bold "Launch.", the
        // decision's final period gives way to its [time] citation, and the deadline goes in
        // parentheses after the task.
        Assert.Equal("## Context\nLaunch meeting.\n\n## Key points\n- **Launch.** Site online Friday\n\n"
            + "## Decisions\n- The site goes online on Friday [00:20]\n\n## Action items\n- Marco: Send the report (by Monday) [00:30]\n\n"
            + "## Open questions\n- Who pays for hosting? [00:40]", SummaryExtraction.Render(facts, "english"));
    }

    [Fact]
    public void Parse_ReadsKeyPointsInEveryShapeAndRejectsNonJson()
    {
        // Titles lose trailing ':'/'.', inner ": " becomes ", "; items without text are dropped.
        var objects = SummaryExtraction.Parse("""{"key_points":[{"title":"Budget: Q3.","text":"approved"},{"title":"Empty","text":""},{"text":"Alone"},"plain"]}""");
        // "Budget: Q3." loses its last '.', its inner ": " becomes ", ", and it is then joined to
        // its text; "Empty" has no text and is dropped; a bare text or a plain string is kept as
        // it is.
        Assert.Equal(["Budget, Q3: approved", "Alone", "plain"], objects!.KeyPoints);
        // A key_points value that is not a list gives an empty list, but an explicit null keeps
        // the property null, so callers must tell the two apart.
        Assert.Empty(SummaryExtraction.Parse("""{"key_points":"not a list"}""")!.KeyPoints);
        Assert.Null(SummaryExtraction.Parse("""{"key_points":null}""")!.KeyPoints);
        // With no braces, braces in the wrong order, or a first object that is not valid JSON,
        // Parse returns null; the last case shows a later valid object is not used instead.
        Assert.Null(SummaryExtraction.Parse("no json here"));
        Assert.Null(SummaryExtraction.Parse("} backwards {"));
        Assert.Null(SummaryExtraction.Parse("{\"context\": } and {\"context\":\"x\"}"));
    }

    [Fact]
    public void Checked_KeepsADecisionOnlyWhereItsQuoteIsSaid()
    {
        const string transcript = "[00:10] Laura: we will launch the site on friday\n[00:20] Marco: the budget stays as it is\n"
            + "[00:30] Anna: the budget stays as it is\n[00:40] Bea: we move the office next month";
        var facts = Facts(decisions:
        [
            new("Launch on Friday", "00:10", "launch the site on friday"), // said at its time
            new("Office moves", "00:05", "we move the office"),           // said once elsewhere: moved there
            new("Budget unchanged", "00:05", "the budget stays"),         // said twice elsewhere: dropped
            new("Budget kept", "00:30", "the budget stays"),              // the claimed time wins
            new("Launch", "00:10", "on friday"),                          // under three words: no evidence
            new(" ", "00:10", "launch the site on friday"),
        ]);
        // Kept decisions keep their input order, and one that is moved takes the time of the line
        // where its quote was found.
        var kept = SummaryExtraction.Checked(facts, transcript).Decisions.Select(d => (d.Text, d.Time));
        // The whitespace-only decision is dropped even though its quote is said at its time.
        Assert.Equal([("Launch on Friday", "00:10"), ("Office moves", "00:40"), ("Budget kept", "00:30")], kept);
    }

    [Fact]
    public void Checked_ProvesNumbersOwnerAndDeadlineOnTheCitedLine()
    {
        // Laura is the speaker of the 01:00 line, while Marco and Paolo only appear or do not
        // appear in what is said.
        const string transcript = "[01:00] Laura: Marco will send 3 reports by Monday\n[01:10] Marco: we approve a budget of 500 euro";
        var facts = Facts(
            decisions: [new("Budget of 600 euro approved", "01:10", "we approve a budget of 500 euro")],
            actions:
            [
                new("Marco", "Send 3 reports", "by Monday", "01:00", "will send 3 reports"),
                new("Laura", "Send reports", "by Friday", "01:00", "will send 3 reports"), // the speaker is named on the line
                new("Paolo", "Send reports", "", "01:00", "will send 3 reports"),
                new("Marco", "Send 4 reports", "", "01:00", "will send 3 reports"),
            ]);
        // Each action is checked on its own: an owner the cited line does not name is blanked, a
        // deadline the line does not say is cleared, and a task number the line does not say (4
        // against 3) drops the whole action.
        var result = SummaryExtraction.Checked(facts, transcript);
        // A decision whose number is not said falls back to the quote.
        Assert.Equal("«we approve a budget of 500 euro»", Assert.Single(result.Decisions).Text);
        Assert.Equal(
            [("Marco", "Send 3 reports", "by Monday", "01:00"), ("Laura", "Send reports", "", "01:00"), ("", "Send reports", "", "01:00")],
            Rows(result.Actions));
    }

    [Fact]
    public void Checked_GroundsQuestionsTopicsPeopleAndProse()
    {
        // Only 12 and 300 are said here, so any other number in an item's text counts as unsaid.
        const string transcript = "[00:10] Laura: welcome, we have 12 new members\n[00:50] Marco: the venue costs 300 euro";
        var facts = Facts(
            open: [new("Who pays?", "00:50"), new("When?", "09:59"), new(" ", "00:50")],
            keyPoints: ["12 new members", "15 guests"],
            context: "Laura opened. 40 people came.") with
        {
            Topics = [new("00:50", "Venue", "It costs 300 euro. It seats 80 people."), new("00:10", "Welcome.", ""),
                new("00:30", "Break"), new("00:10", "5 rules")],
            People = [new("Laura", "Hosts 12 members"), new("Giulia", "Guest")],
            Takeaway = "Come back in 2 weeks."
        };
        var result = SummaryExtraction.Checked(facts, transcript);
        // A question whose time opens no line is kept with a null time, not dropped; one with
        // whitespace-only text is dropped.
        Assert.Equal([("Who pays?", "00:50"), ("When?", null)], result.OpenQuestions.Select(q => (q.Text, (string?)q.Time)));
        // Topics whose time opens no line or whose title has an unsaid number go; the rest follow the transcript.
        Assert.Equal([("Welcome", "00:10", null), ("Venue", "00:50", "It costs 300 euro.")],
            result.Topics!.Select(t => (t.Title, t.Time, (string?)t.Summary)));
        // Giulia, who is never named in the transcript, is dropped.
        Assert.Equal([new SummaryPerson("Laura", "Hosts 12 members")], result.People);
        Assert.Equal(["12 new members"], result.KeyPoints);
        // Context is checked sentence by sentence: "40 people came." goes and "Laura opened."
        // stays.
        Assert.Equal("Laura opened.", result.Context);
        // The takeaway holds an unsaid 2, so all of it is emptied instead of trimmed.
        Assert.Equal("", result.Takeaway);
        // What else was said counts as a source for numbers.
        Assert.Equal("Laura opened. 40 people came.", SummaryExtraction.Checked(facts, transcript, "forty people").Context);
    }

    /// <summary>
    /// The rows show what counts as said: thousand separators are ignored (1.500 equals 1500),
    /// English and Italian number words match digits in both directions, and "twenty one" counts as
    /// 21. A number inside a clock time is not checked in the text and does not count in the
    /// source, and "thirty" alone does not prove thirty two.
    /// </summary>
    [Theory]
    [InlineData("a budget of 1.500 euro", "we spend 1500", true)]
    [InlineData("12 people", "twelve people came", true)]
    [InlineData("twenty one people", "we were 21", true)]
    [InlineData("48 sedie", "quarantotto sedie", true)]
    [InlineData("ventitré ospiti", "23 guests", true)]
    [InlineData("250 euro", "duecento e rotti", true)]
    [InlineData("meet at 12:03", "nothing numeric", true)]
    [InlineData("13 people", "12 people at 10:13", false)]
    [InlineData("thirty two chairs", "thirty chairs", false)]
    [InlineData("1.500 euro", "about 1.600", false)]
    public void NumbersSaid_AcceptsANumberOnlyWhenTheSourceSaysIt(string text, string source, bool expected) =>
        Assert.Equal(expected, SummaryExtraction.NumbersSaid(text, source));

    [Fact]
    public void WithSpokenPromises_AddsPromisesTheModelMissed()
    {
        // The existing action already quotes "send the slides" at 01:00, so the first promise on
        // that line is not added a second time.
        var facts = Facts(actions: [new("Marco", "Send the slides", "", "01:00", "send the slides")]);
        const string transcript = "[01:00] Marco: I'll send the slides tonight. We will call the bank on Monday. Do you think I will send it?\n"
            + "no time: I will send it\n**[01:30]** Non mancherò certo di scriverti domani.\n"
            + "[02:00] Anna: Mi impegno adesso a niente.\n[02:10] Bea: I will sending nothing.\n**[02:20] Carlo:** Gli manderò il file.";
        // A question, a line with no time, a sentence with no promise and a broken "will sending"
        // all add nothing; a bolded time with no speaker gives an empty owner, and a bolded "time
        // speaker:" header gives that speaker.
        var result = SummaryExtraction.WithSpokenPromises(facts, transcript);
        // Added actions follow the existing ones in transcript order, with the sentence in «» as
        // the task, a null deadline and the line's time.
        Assert.Equal(
            [("Marco", "Send the slides", "", "01:00"), ("Marco", "«We will call the bank on Monday.»", null, "01:00"),
             ("", "«Non mancherò certo di scriverti domani.»", null, "01:30"), ("Carlo", "«Gli manderò il file.»", null, "02:20")],
            Rows(result.Actions));
        // Quote keeps the bare sentence, while Task carries the guillemets.
        Assert.Equal("We will call the bank on Monday.", result.Actions[1].Quote);
    }

    [Fact]
    public void SecondLookInput_NumbersItemsAndCitesTheirLines()
    {
        // Ten timed lines, 00:01 to 00:10, so the context windows below can be counted.
        var lines = new[] { "[00:01] A: hello", "[00:02] B: we decided the launch is on friday", "[00:03] C: ok", "[00:04] D: can we afford it" }
            .Concat(Enumerable.Range(5, 6).Select(s => $"[00:{s:00}] E: line {s}")).ToArray();
        var facts = Facts(
            decisions: [new("Launch on Friday", "00:02", "the launch is on friday")],
            actions: [new("Bea", "Send plan", "by Monday", "00:03", "never said here"), new("", "Book room", "", null!, "")],
            open: [new("Can we afford it?", "00:04")]);
        var expected = "1. Decision: Launch on Friday\n   Quote: the launch is on friday\n   " + string.Join("\n   ", lines[0..3]) + "\n\n"
            + "2. Task: Bea: Send plan (by Monday)\n   Quote: never said here\n\n3. Task: Book room\n\n"
            + "4. Question: Can we afford it?\n   " + string.Join("\n   ", lines[2..9]) + "\n\n";
        Assert.Equal(expected, SummaryExtraction.SecondLookInput(facts, string.Join("\n", lines)));
        // With no decisions, tasks or questions there is nothing to review, so the input is null.
        Assert.Null(SummaryExtraction.SecondLookInput(Facts(), "[00:01] A: hi"));
    }

    [Fact]
    public void SecondLookInput_CutsLongLines()
    {
        // One 733-character line, so the cut at exactly 600 characters can be seen.
        var line = "[00:01] A: the plan is approved " + new string('x', 700);
        var input = SummaryExtraction.SecondLookInput(Facts(decisions: [new("Plan approved", "00:01", "the plan is approved")]), line)!;
        // The cited line is kept up to its first 600 characters and the 601st is left out.
        Assert.Contains("   " + line[..600] + "\n", input);
        Assert.DoesNotContain(line[..601], input);
    }

    [Fact]
    public void WithSecondLook_KeepsWhatTheVerdictsHoldUp()
    {
        // WithSpokenPromises adds the two promises from the 03:00 and 03:10 lines as tasks 6 and
        // 7, after the model's own tasks 4 and 5.
        var facts = SummaryExtraction.WithSpokenPromises(Facts(
            decisions: [new("The fee is 10 euro per month.", "00:10", "q"), new("Move to Tuesday", "00:20", "q"), new("Launch Friday", "00:30", "q")],
            actions: [new("Anna", "Write to me", "", "00:40", "q"), new("Marco", "Send report", "", "00:50", "q")],
            open: [new("Can you hear me?", "01:00"), new("Who pays?", "01:10")],
            keyPoints: ["Pricing"]),
            "[03:00] Bea: I will send the minutes.\n[03:10] Carlo: We will email the client.");
        // Numbered as SecondLookInput lists them: decisions 1-3, tasks 4-7, questions 8-9.
        const string verdicts = """Here: {"verdicts":[{"n":1,"kind":"explained"},{"n":2,"kind":"proposed"},{"n":3,"kind":"decided"},""" +
            """{"n":4,"kind":"offered"},{"n":6,"kind":"committed"},{"n":8,"kind":"running"},{"n":9,"kind":"open"},""" +
            // Verdicts of the wrong shape are skipped: decision 3 keeps its "decided".
            """7,{"n":"3","kind":"proposed"},{"n":3,"kind":5}]} ok""";
        // Decision 1, "explained", moves to the key points; 2, "proposed", is dropped; 3 stays.
        // Task 4, "offered", goes; 5 has no verdict but came from the model, so it stays; promise
        // 6 is confirmed and stays; promise 7 has no valid verdict and goes. Question 8,
        // "running", goes and 9 stays.
        var result = SummaryExtraction.WithSecondLook(facts, verdicts);
        Assert.Equal(["Launch Friday"], result.Decisions.Select(d => d.Text));
        // The moved decision loses its final period and takes its time as a citation.
        Assert.Equal(["Pricing", "The fee is 10 euro per month [00:10]"], result.KeyPoints);
        Assert.Equal(["Send report", "«I will send the minutes.»"], result.Actions.Select(a => a.Task));
        Assert.Equal(["Who pays?"], result.OpenQuestions.Select(q => q.Text));
        // An explained decision a key point already covers is not added again.
        var covered = facts with { KeyPoints = ["Fee: ten euro per month"] };
        Assert.Equal(["Fee: ten euro per month"], SummaryExtraction.WithSecondLook(covered, verdicts).KeyPoints);
    }

    [Theory]
    [InlineData("no verdicts at all")]
    [InlineData("{\"other\":[]}")]
    [InlineData("{\"verdicts\": [ broken }")]
    public void WithSecondLook_UnreadableVerdictsDropOnlyUnconfirmedPromises(string answer)
    {
        // A valid extraction with one model action and one promise added from the transcript.
        var facts = SummaryExtraction.WithSpokenPromises(
            Facts(decisions: [new("Launch Friday", "00:30", "q")], actions: [new("Marco", "Send report", "", "00:50", "q")]),
            "[03:00] Bea: I will send the minutes.");
        // Answers with no JSON, with no verdicts list, or with broken JSON all count as no
        // verdicts at all.
        var result = SummaryExtraction.WithSecondLook(facts, answer);
        // Without verdicts, decisions and model actions pass unchanged and only the unconfirmed
        // spoken promise goes.
        Assert.Equal(facts.Decisions, result.Decisions);
        Assert.Equal(["Send report"], result.Actions.Select(a => a.Task));
    }

    [Fact]
    public void Merge_JoinsPartsAndKeepsNearDuplicatesOnce()
    {
        // Merge keeps this exact instance (checked with Assert.Same below), even though the second
        // part carries a changed copy.
        var first = new SummaryLabels("Contexte", "Points", "Décisions", "Actions", "Questions", "Aucune", "Aucune", "À décider");
        var parts = new[]
        {
            Facts(keyPoints: ["The budget for the new website was approved by the board today"], context: "Part one.",
                actions: [new("Marco", "send report", "", "00:10", "q")]) with { Labels = first, Takeaway = "First." },
            Facts(keyPoints: ["The budget for the new website was approved by the board", "Hiring starts in May", "..."], context: " ",
                actions: [new("Anna", "send report", "", "00:20", "q")]) with { Labels = first with { Context = "Other" }, Takeaway = "Second." },
            Facts(context: "Part three.") with { Takeaway = " " },
        };
        var merged = SummaryExtraction.Merge(parts);
        // Context joins the non-blank contexts with one space, and the blank second one is
        // skipped.
        Assert.Equal("Part one. Part three.", merged.Context);
        // 9 of 10 distinct words shared is the same point (>= 80%); 2 of 3 is not; no words at all is dropped.
        Assert.Equal(["The budget for the new website was approved by the board today", "Hiring starts in May"], merged.KeyPoints);
        // Actions are put together in part order with no removal of duplicates, even when the
        // tasks match.
        Assert.Equal(["Marco", "Anna"], merged.Actions.Select(a => a.Owner));
        Assert.Same(first, merged.Labels);
        // The takeaway is the last one that is not blank, so the third part's whitespace takeaway
        // does not replace "Second.".
        Assert.Equal("Second.", merged.Takeaway);
    }

    [Fact]
    public void Render_UsesTheModelsLabelsForAnUnknownLanguage()
    {
        // The key-points label is empty, and the list has no takeaway label or open-questions
        // label.
        var labels = new SummaryLabels("Contexte:", "", "Décisions", "Actions", "Questions", "Aucune décision.", "Aucune action.", "À décider", "Sujets");
        var facts = Facts(actions: [new(" ", "Réserver la salle.", "", "00:10", "q")], context: "Réunion.") with
        {
            Labels = labels,
            People = [new("Laura", "Hôte")],
            Topics = [new("00:10", "Accueil"), new("00:20", "Budget", "Approuvé.")],
            Takeaway = "Tout va bien."
        };
        // For an unknown language the model's labels are used: "Contexte:" loses its colon, and
        // the empty key-points label and the missing takeaway label fall back to English. The
        // empty key points still get a header, the empty decisions show the no-decision text, a
        // blank owner shows the undecided label, and here the People entry gives no section.
        Assert.Equal("## Contexte\nRéunion.\n\n## Key points\n\n## Sujets\n- Accueil [00:10]\n- **Budget** [00:20]: Approuvé.\n\n"
            + "## Décisions\nAucune décision.\n\n## Actions\n- À décider: Réserver la salle [00:10]\n\n## Key takeaway\nTout va bien.",
            SummaryExtraction.Render(facts, "français"));
        // A language the renderer knows ignores the model's labels.
        var italian = SummaryExtraction.Render(facts with { People = [new("Laura", ""), new("Marco", "Ospite")] }, " Italiano ");
        Assert.Contains("## Contesto\n", italian);
        // A participant with an empty role shows only the bold name, with no colon.
        Assert.Contains("## Partecipanti\n- **Laura**\n- **Marco**: Ospite\n", italian);
        Assert.Contains("## Decisioni\nNon sono state prese decisioni.\n", italian);
        Assert.Contains("- Da definire: Réserver la salle [00:10]", italian);
        Assert.DoesNotContain("Contexte", italian);
    }

    /// <summary>
    /// Only a short title before ": " is bolded and ended with a period, and any bold already on it
    /// is redone. The two-letter "No", a prefix holding its own period, and a ten-word prefix stay
    /// as written.
    /// </summary>
    [Theory]
    [InlineData("Budget: 10k approved", "**Budget.** 10k approved")]
    [InlineData("**Q3 plan**: kept", "**Q3 plan.** kept")]
    [InlineData("No: short title", "No: short title")]
    [InlineData("Mr. Rossi: agreed", "Mr. Rossi: agreed")]
    [InlineData("one two three four five six seven eight nine ten: too long", "one two three four five six seven eight nine ten: too long")]
    public void Render_BoldsOnlyATitleLengthPrefix(string point, string shown) =>
        Assert.Contains("- " + shown + "\n", SummaryExtraction.Render(Facts(keyPoints: [point]), "english"));

    // --- SummaryCitations ---

    [Fact]
    public void Verified_RemovesCitationsNoTranscriptLineOpensWith()
    {
        // The first line opens with a bolded time and still counts. [0:01:02] matches 01:02 and
        // [60:00] matches 1:00:00, so both forms stand for the same time. [00:07] opens no line,
        // so it is removed along with the space before it.
        const string transcript = "**[00:05] A: hi\n[01:02] B: ok\n[1:00:00] C: bye";
        Assert.Equal("- Launch [0:01:02]\n- Hello [00:05]\n- Fake\n- End [60:00]",
            SummaryCitations.Verified("- Launch [0:01:02]\n- Hello [00:05]\n- Fake [00:07]\n- End [60:00]", transcript));
        // Without timed lines the summary is left untouched.
        Assert.Equal("Fake [00:07]", SummaryCitations.Verified("Fake [00:07]", "plain text [00:07]"));
    }

    // --- SummaryChunker ---

    private static string TimedLines(params int[] seconds) => string.Concat(seconds.Select(s => $"[{s / 60:00}:{s % 60:00}] a\n"));

    [Fact]
    public void Split_CutsAtLineEndsWithinTheBudget()
    {
        // 25 lines of 10 characters make 250 characters.
        var text = TimedLines(Enumerable.Range(0, 25).ToArray());
        // Budget 95: nine whole lines fit in 90 characters, and the tenth would go over.
        var parts = SummaryChunker.Split(text, 95);
        Assert.Equal(text, string.Concat(parts));
        Assert.All(parts, part => Assert.True(part.Length <= 95 && part.EndsWith('\n')));
        Assert.Equal(90, parts[0].Length);
    }

    [Fact]
    public void Split_PrefersALongPauseInTheLastQuarter()
    {
        // Lines are 10 characters; the 28-second pause after line 3 is too early, the 26-second one after line 8 counts.
        var text = TimedLines(0, 1, 2, 30, 31, 32, 33, 34, 60, 61, 62, 63);
        // The cut falls at 80 characters, right before the 60-second line.
        Assert.Equal(text[..80], SummaryChunker.Split(text, 100)[0]);
        // Of two equal pauses the later one wins.
        Assert.Equal(90, SummaryChunker.Split(TimedLines(0, 1, 2, 3, 4, 5, 6, 7, 27, 47, 48, 49), 100)[0].Length);
        // A pause under 15 seconds leaves the cut at the last line end.
        Assert.Equal(100, SummaryChunker.Split(TimedLines(0, 1, 2, 3, 4, 5, 6, 7, 20, 21, 22), 100)[0].Length);
    }

    [Fact]
    public void Split_WeighsNonLatinDoubleAndHandlesEdges()
    {
        // Each α weighs 2 against a budget of 4. With no newline the text is cut inside a line,
        // and with budget 1 a single heavy character still makes a part, so the split always moves
        // forward.
        Assert.Equal(["αα", "α"], SummaryChunker.Split("ααα", 4));
        Assert.Equal(["ab", "c"], SummaryChunker.Split("abc", 2));
        Assert.Equal(["α", "α"], SummaryChunker.Split("αα", 1));
        // Empty text gives a single empty part, and a budget of zero throws.
        Assert.Equal([""], SummaryChunker.Split(""));
        Assert.Throws<ArgumentOutOfRangeException>(() => SummaryChunker.Split("abc", 0));
    }

    // --- SummaryModelChoice ---

    [Fact]
    public void ModelChoice_PicksModelAndReadingSizesByMemory()
    {
        // 10000 is the first memory value that picks the larger model.
        Assert.Equal("qwen3.5-4b", SummaryModelChoice.For(9999));
        Assert.Equal("qwen3.5-9b", SummaryModelChoice.For(10000));
        // The larger reading pair needs both the 9b model and 10000 of memory: 8000 with the 9b
        // model, or 16000 with the 4b model, gives the smaller pair.
        Assert.Equal((49152, 110000), SummaryModelChoice.Reading("qwen3.5-9b", 10000));
        Assert.Equal((24576, 40000), SummaryModelChoice.Reading("qwen3.5-9b", 8000));
        Assert.Equal((24576, 40000), SummaryModelChoice.Reading("qwen3.5-4b", 16000));
    }

    /// <summary>
    /// A zero read rate, a negative written rate or NaN gives infinity, not a finite or negative
    /// time.
    /// </summary>
    [Theory]
    [InlineData(500, 20, 90)]
    [InlineData(0, 20, double.PositiveInfinity)]
    [InlineData(500, -1, double.PositiveInfinity)]
    [InlineData(double.NaN, 20, double.PositiveInfinity)]
    public void ModelChoice_SecondsForAnHour(double read, double written, double seconds) =>
        Assert.Equal(seconds, SummaryModelChoice.SecondsForAnHour(read, written));

    [Fact]
    public void ModelChoice_SavesAndLoadsAndIgnoresBadFiles()
    {
        // A unique temporary directory, deleted in finally, so Load first sees a directory with
        // nothing in it.
        var directory = Path.Combine(Path.GetTempPath(), "telranex-summary-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Null(SummaryModelChoice.Load(directory));
            var choice = new SummaryModelChoice("qwen3.5-9b", 12000, 95.5, false);
            SummaryModelChoice.Save(directory, choice);
            // SummaryModelChoice compares by value, so a round trip through Save and Load returns
            // an equal choice.
            Assert.Equal(choice, SummaryModelChoice.Load(directory));
            var file = Path.Combine(directory, "summary-model.json");
            // A file with a blank model name, or one that is not JSON, gives null from Load
            // instead of throwing.
            File.WriteAllText(file, "{\"model\":\"\",\"dedicatedMegabytes\":12000}");
            Assert.Null(SummaryModelChoice.Load(directory));
            File.WriteAllText(file, "not json");
            Assert.Null(SummaryModelChoice.Load(directory));
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }

    // --- SummaryTemplate ---

    [Fact]
    public void Template_BlankFallsBackToDefaultAndLanguageRuleFollowsCaller()
    {
        // A whitespace-only template resolves to Default.
        Assert.Equal(SummaryTemplate.Default, SummaryTemplate.Resolve("  "));
        Assert.StartsWith("Custom\n\n", SummaryTemplate.SystemPrompt("Custom", "French"));
        Assert.Contains(" French.", SummaryTemplate.AdditionalInstructions("French"));
        // With a blank language the extra instructions fall back to a rule about the predominant
        // language, in English or Italian.
        Assert.Matches("predominant|prevalente", SummaryTemplate.AdditionalInstructions(" "));
    }
}
