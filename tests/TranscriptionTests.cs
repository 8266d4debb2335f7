/*
 * Exercises local transcription from end to end. The engine turns a WAV into timed segments
 * through a command-line recognizer, ModelManager downloads and checks artifacts,
 * AudioPreprocessor converts, splits and measures audio, and LocalCliWords reads the recognizer's
 * output into words and segments. Each test instance gets its own temporary root, made by the
 * field initializer and deleted recursively in Dispose, and the constructor builds a ModelManager
 * over it. Inputs are WAV files written with tone bursts at given times, frequencies and
 * amplitudes.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using NAudio.Wave;
using Telranex.App;
using Telranex.Core.Processing;
using Xunit;

namespace Telranex.Tests;

public sealed class TranscriptionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-transcription-").FullName;
    private readonly ModelManager models;

    public TranscriptionTests() => models = StandIns.Models(root);

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string Wav(string name, int rate, double seconds, (double From, double To, double Hz)[] bursts, params float[] amplitudes) =>
        StandIns.Wav(Path.Combine(root, name), rate, seconds, bursts, amplitudes);

    /// <summary>
    /// Must run before the engine can transcribe; without it the engine throws a model failure.
    /// </summary>
    private void InstallStandIn() => StandIns.InstallSpeech(models);

    [Fact]
    public async Task EngineTurnsARecordingIntoTimedSegmentsThroughTheCli()
    {
        InstallStandIn();
        // 62 s: two chunks of 60 s; the last burst straddles the cut at 60 s and must come back once.
        var wav = Wav("call.wav", 16000, 62, [(1.0, 1.5, 440), (1.8, 2.3, 880), (4.0, 4.6, 300), (59.8, 60.4, 500)], .3f);
        var engine = new LocalTranscriptionEngine(models, "");
        var progress = new List<double?>();

        // SystemOffsetMs of 2000 moves every time 2 s later, so the burst at 1.0 s starts near
        // 3000 ms and the one at 59.8 s near 61800 ms. Audio given as the second argument is
        // labelled "them".
        var document = await engine.TranscribeAsync(new SessionAudio(null, wav, SystemOffsetMs: 2000), default, progress.Add);

        // The bursts at 1.0 s and 1.8 s end up in one segment, while the one at 4.0 s, 1.7 s
        // later, starts its own.
        Assert.Equal(["tone440 tone880", "tone300", "tone500"], document.Segments.Select(segment => segment.Text));
        Assert.All(document.Segments, segment => Assert.Equal("them", segment.Speaker));
        long[] starts = [3000, 3800, 6000, 61800], ends = [3500, 4300, 6600, 62400];
        var words = document.Segments.SelectMany(segment => segment.Words!).ToArray();
        Assert.Equal(4, words.Length);
        for (var index = 0; index < words.Length; index++)
        {
            // Word times are allowed to be off by up to 40 ms.
            Assert.InRange(words[index].StartMs, starts[index] - 40, starts[index] + 40);
            Assert.InRange(words[index].EndMs, ends[index] - 40, ends[index] + 40);
        }
        // The first progress report is null, with no known fraction, and the last one is 1.
        Assert.Null(progress[0]);
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task EngineWithoutItsRuntimeOrModelFailsAsAModelFailure()
    {
        var wav = Wav("short.wav", 16000, 1, [(0.2, 0.6, 440)], .3f);
        var engine = new LocalTranscriptionEngine(models, "");

        var noRuntime = await Assert.ThrowsAsync<ProcessingFailure>(() => engine.TranscribeAsync(new SessionAudio(wav, null), default));
        Assert.Equal(FailureKind.ModelFailure, noRuntime.Kind);

        InstallStandIn();
        // The runtime is now there but the Parakeet model file is not, which gives the dedicated
        // MissingModel message.
        File.Delete(models.ModelPath(ModelCatalog.Parakeet));
        var noModel = await Assert.ThrowsAsync<ProcessingFailure>(() => engine.TranscribeAsync(new SessionAudio(wav, null), default));
        Assert.Equal(FailureKind.ModelFailure, noModel.Kind);
        Assert.Equal(EngineResolver.MissingModel, noModel.Message);
    }

    [Fact]
    public async Task DownloadIsKeptOnlyWithThePinnedSizeAndHash()
    {
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        // Binding a listener to port 0 gets a free port, which is freed again so HttpListener can
        // serve on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves the same bytes to every request until the listener stops; the exceptions thrown
        // at shutdown are ignored.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
                try
                {
                    var context = await server.GetContextAsync();
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
                catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or IOException) { }
        });
        var url = $"http://127.0.0.1:{port}/helper.bin";
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var target = Path.Combine(models.ModelDirectory, "helper.bin");

        // A wrong hash and a size one byte short both throw InvalidDataException and leave no file
        // behind.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            models.DownloadAsync(new DownloadArtifact(url, new string('0', 64), bytes.Length, "helper.bin"), null, default));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            models.DownloadAsync(new DownloadArtifact(url, hash, bytes.Length - 1, "helper.bin"), null, default));
        Assert.Empty(Directory.GetFiles(models.ModelDirectory));

        long received = 0;
        // The progress callback gets byte counts that add up to the full download.
        await models.DownloadAsync(new DownloadArtifact(url, hash, bytes.Length, "helper.bin"), read => received += read, default);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Equal(bytes.Length, received);
        Assert.Single(Directory.GetFiles(models.ModelDirectory));
    }

    [Fact]
    public void ConversionMakes16kMonoFromTheAverageOfTheChannels()
    {
        // Channel amplitudes of 0.6 and 0.2 average to 0.4 in mono; 2 s at 16 kHz is about 32000
        // samples.
        var stereo = Wav("stereo.wav", 44100, 2, [(0, 2, 440)], .6f, .2f);
        var converted = Path.Combine(root, "converted.wav");

        AudioPreprocessor.ConvertForRecognition(stereo, converted, default);

        using var reader = new WaveFileReader(converted);
        Assert.Equal((16000, 1, 16), (reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample));
        Assert.InRange(reader.SampleCount, 31900, 32100);
        var samples = AudioPreprocessor.ReadMonoSamples(stereo, default);
        Assert.Equal(reader.SampleCount, samples.Length);
        Assert.InRange(AudioPreprocessor.SamplePeak(samples), .38f, .42f);
    }

    /// <summary>
    /// The rows fit a target peak of 0.5: a peak of 0.1 gets 5, 0.01 is capped at 8, and a louder
    /// or silent signal stays at 1.
    /// </summary>
    [Theory]
    [InlineData(.1f, 5f)]
    [InlineData(.01f, 8f)]
    [InlineData(.6f, 1f)]
    [InlineData(0f, 1f)]
    public void QuietAudioIsRaisedForListeningWithinLimits(float peak, float gain) =>
        Assert.Equal(gain, AudioPreprocessor.ListeningGain(peak), 3);

    [Fact]
    public void ChunksOwnTheirStretchAndReachIntoTheirNeighbours()
    {
        var wave = Wav("long.wav", 16000, 5, [], 0f);
        var folder = Directory.CreateDirectory(Path.Combine(root, "chunks")).FullName;

        // Chunks of 2 s each reach 1 s into their neighbours: each chunk owns [Start, End), and
        // its file begins at OffsetMs, so the file lengths are 3, 4 and 2 s.
        var chunks = AudioPreprocessor.SplitWithContext(wave, folder, 2, 1);

        Assert.Equal([(0L, 0L, 2000L), (1000L, 2000L, 4000L), (3000L, 4000L, 5000L)],
            chunks.Select(chunk => (chunk.OffsetMs, chunk.StartMs, chunk.EndMs)));
        Assert.Equal([3000d, 4000d, 2000d], chunks.Select(chunk =>
        {
            using var reader = new WaveFileReader(chunk.Path);
            return reader.TotalTime.TotalMilliseconds;
        }));
        // When the audio fits in one chunk, the original file is used as it is and no copy is
        // made.
        var single = AudioPreprocessor.SplitWithContext(Wav("two.wav", 16000, 2, [], 0f), folder, 2, 1);
        Assert.Equal((0L, 0L, 2000L), (single[0].OffsetMs, single[0].StartMs, single[0].EndMs));
        Assert.Equal(Path.Combine(root, "two.wav"), Assert.Single(single).Path);
    }

    [Fact]
    public void CliOutputIsReadIntoWordsAndSegments()
    {
        // A log line comes before the JSON, one word ends before it starts, and one word is only
        // spaces.
        const string output = """
            ggml: loading model
            {"text": " Hello there. Bye again ", "words": [
              {"start_ms": 100, "end_ms": 400, "text": " Hello"}, {"start_ms": 450, "end_ms": 420, "text": "there."},
              {"start_ms": 500, "end_ms": 600, "text": "  "}, {"start_ms": 700, "end_ms": 900, "text": "Bye"},
              {"start_ms": 2500, "end_ms": 2700, "text": "again"}]}
            """;

        var words = LocalCliWords.Parse(output);

        // Words are trimmed, the blank one is dropped, and an end before the start is set equal to
        // the start (420 becomes 450).
        Assert.Equal([new(100, 400, "Hello"), new(450, 450, "there."), new(700, 900, "Bye"), new TimedWord(2500, 2700, "again")], words);
        Assert.Equal("Hello there. Bye again", LocalCliWords.FullText(output));
        // Segments are moved by the 1000 ms offset and break after "there." and across the 1.6 s
        // gap before "again".
        Assert.Equal([(1100L, 1450L, "Hello there."), (1700L, 1900L, "Bye"), (3500L, 3700L, "again")],
            LocalCliWords.Segments(words, 1000, "them").Select(segment => (segment.StartMs, segment.EndMs, segment.Text)));
        Assert.Equal(FailureKind.InvalidResponse,
            Assert.Throws<ProcessingFailure>(() => LocalCliWords.Parse("error: out of memory")).Kind);
    }

    [Fact]
    public void APassOverACutDropsOnlyTheWordsThePassBeforeGave()
    {
        // The new pass's first word overlaps the earlier "agreed" in time; a match ignores case
        // and punctuation, but "agree" does not match, and a word starting after the earlier one
        // ended is kept.
        TimedWord[] earlier = [new(600, 900, "we"), new(1000, 1200, "agreed")];

        Assert.Equal(["today"], LocalCliWords.WithoutRepeatedStart(earlier,
            [new(1020, 1230, "Agreed,"), new(1300, 1500, "today")]).Select(word => word.Text));
        Assert.Equal(["agree", "today"], LocalCliWords.WithoutRepeatedStart(earlier,
            [new(1020, 1230, "agree"), new(1300, 1500, "today")]).Select(word => word.Text));
        Assert.Equal(["agreed"], LocalCliWords.WithoutRepeatedStart(earlier,
            [new(1250, 1400, "agreed")]).Select(word => word.Text));
    }
}
