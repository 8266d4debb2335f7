/*
 * Exercises the local summary model and the services built on it in a temporary folder. Each test
 * gets fresh models from StandIns, wraps LocalSummaryModel in LanguageModels with the shared
 * settings, and checks the files written, the failures raised or the names kept. InitializeAsync
 * must run before any test touches models or local, and DisposeAsync shuts the model down before
 * deleting the folder the models live under.
 */
using System.Text.Json;
using Telranex.App;
using Telranex.Core.Configuration;
using Telranex.Core.Processing;
using Xunit;

namespace Telranex.Tests;

public sealed class LanguageModelTests : IAsyncLifetime
{
    /// <summary>
    /// One folder per test instance: it holds the installed models and is also the session folder
    /// the summary is written into.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("telranex-summary-").FullName;
    private readonly AppSettings settings = new();
    private ModelManager models = null!;
    private LocalSummaryModel local = null!;

    /// <summary>
    /// Two timed lines, each with a bold speaker, so the only valid citations in a summary are 0:05
    /// and 0:40.
    /// </summary>
    private const string Transcript = """
        # Weekly call

        engine: parakeet (parakeet)

        **[0:05] Laura:** We will ship the new release on Friday after the review.

        **[0:40] Marco:** I will send the slides to the whole team tomorrow morning.

        """;

    public Task InitializeAsync()
    {
        models = StandIns.Models(root);
        StandIns.InstallSummary(models);
        local = new LocalSummaryModel(models);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The model is disposed before the folder is removed, because its files are installed under
    /// root.
    /// </summary>
    public async Task DisposeAsync()
    {
        await local.DisposeAsync();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task TranscriptBecomesASummaryWhoseCitationsPointIntoIt()
    {
        var service = new SummaryService(new LanguageModels(local, () => settings), () => settings);
        // A stale marker is planted so the test can check that generating a summary removes it.
        File.WriteAllText(Path.Combine(root, "summary.stale"), "");

        var answer = await service.GenerateAsync(root, Transcript, default);

        var written = File.ReadAllText(Path.Combine(root, "summary.md"));
        Assert.Equal(answer.Text.Trim(), written.Trim());
        Assert.Contains("[0:05]", written);
        // The negative lookahead matches any [m:ss] stamp other than [0:05] or [0:40], so the
        // summary may cite only times present in the transcript; a [1:10] citation would fail this
        // assertion.
        Assert.DoesNotMatch(@"\[(?!0:05\]|0:40\])\d+:\d\d\]", written);
        Assert.False(File.Exists(Path.Combine(root, "summary.stale")));
    }

    [Fact]
    public async Task PassesTurnedOffInTheSettingsAskNothing()
    {
        var counting = new CountingModel();
        settings.Summary.Enabled = true;
        settings.SpeakerNames.Enabled = false;
        var language = new LanguageModels(counting, () => settings);

        // Summaries are on but speaker naming is off, so a SpeakerNames request must be refused;
        // then summaries are turned off and the summary request must fail too.
        var refused = await Assert.ThrowsAsync<ProcessingFailure>(() => language.AskAsync(EgressPurpose.SpeakerNames, "s", "p", default));
        settings.Summary.Enabled = false;
        await Assert.ThrowsAsync<ProcessingFailure>(() => new SummaryService(language, () => settings).GenerateAsync(root, Transcript, default));

        // Asked staying at 0 shows that neither refused request reached the model.
        Assert.Equal((FailureKind.Permanent, 0), (refused.Kind, counting.Asked));
        Assert.False(File.Exists(Path.Combine(root, "summary.md")));
    }

    [Fact]
    public void AnswerCutAtTheLengthLimitEndsAtItsLastWholeLine()
    {
        // Builds a minimal chat completion with one choice, so Content can be checked without any
        // server.
        static JsonElement Completion(string content, string reason) => JsonDocument.Parse(JsonSerializer.Serialize(
            new { choices = new[] { new { message = new { content }, finish_reason = reason } } })).RootElement;

        // With finish_reason length, the partial last line is dropped; with stop, the text is kept
        // whole; a cut answer with no newline is kept as it is.
        Assert.Equal("- one\n- two", LocalSummaryModel.Content(Completion("- one\n- two\n- thr", "length")));
        Assert.Equal("- one\n- thr", LocalSummaryModel.Content(Completion("- one\n- thr", "stop")));
        Assert.Equal("single", LocalSummaryModel.Content(Completion("single", "length")));
    }

    [Fact]
    public async Task ServerThatFailsOrIsMissingGivesTheModelsOwnFailure()
    {
        // A server that exits while loading is a start failure, which the CPU retry meets again.
        File.WriteAllText(models.SummaryServerPath, "#!/bin/sh\nexit 3\n");
        var failed = await Assert.ThrowsAsync<ProcessingFailure>(() => local.AskAsync("s", "p", default));
        Assert.Equal(FailureKind.Permanent, failed.Kind);

        // With the model file deleted, the failure must carry exactly the text ReadinessProblem
        // reports.
        File.Delete(models.ModelPath("qwen3.5-4b"));
        var missing = await Assert.ThrowsAsync<ProcessingFailure>(() => local.AskAsync("s", "p", default));
        Assert.Equal(local.ReadinessProblem, missing.Message);
    }

    [Fact]
    public async Task NamesFromTheTranscriptAreKeptOnlyWhereTheEvidenceHolds()
    {
        // Three speakers: the first introduces herself by name, the second addresses her by that
        // name, and the third mentions her.
        var document = new TranscriptDocument("parakeet", "parakeet", DateTimeOffset.UnixEpoch,
        [
            new TranscriptSegment(0, 1000, "Hi everyone, my name is Laura and I lead design.", "them 1"),
            new TranscriptSegment(1000, 2000, "Thanks Laura, over to Marco now.", "them 2"),
            new TranscriptSegment(2000, 3000, "Sure, Laura asked me about the budget.", "them 3"),
        ]);

        var names = await SpeakerNamingService.NameFromTranscriptAsync(new LanguageModels(local, () => settings), document,
            new Dictionary<string, string>(), default);

        // Laura introduced herself and was addressed by another speaker; the model's suggestions,
        // built from the lines, are refused by the validator.
        Assert.Equal(("Laura", "introduction"), Assert.Single(names, pair => pair.Key == "them 1").Value);
        Assert.DoesNotContain(names, pair => pair.Value.Source == "model");
    }

    /// <summary>
    /// Always ready, always answers an empty JSON object, and counts how often it is asked, so a
    /// test can prove that refused passes never call it.
    /// </summary>
    private sealed class CountingModel : ILanguageModel
    {
        public int Asked;
        public bool Ready => true;
        public Task<string> AskAsync(string system, string prompt, CancellationToken cancellationToken)
        {
            Asked++;
            return Task.FromResult("{}");
        }
    }
}
