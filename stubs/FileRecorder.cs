// Stand-in for AudioRecorder, the Windows recorder (WASAPI microphone and loopback capture), for
// machines without audio devices. It "records" WAV files a test gives it: the system side, and
// optionally the microphone side, are copied block by block into the meeting folder's files at the
// pace of a real recording (real time, or Speed times faster). A pause drops the audio that passes
// meanwhile; once a source runs out, its file stays as it is until the stop.
using System.Diagnostics;
using NAudio.Wave;
using Telranex.App;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;

namespace Telranex.Stubs;

internal sealed class FileRecorder(string systemSource, string? microphoneSource = null) : IRecorder
{
    const int BlockMs = 100;

    readonly object gate = new();
    readonly List<(WaveFileReader Source, WaveFileWriter File, bool IsMicrophone)> tracks = [];
    CancellationTokenSource? stop;
    Task copying = Task.CompletedTask;
    bool paused;
    float peak;

    /// <summary>How many times faster than real time the sources are recorded.</summary>
    public double Speed { get; set; } = 1;

    public event EventHandler? CaptureStarted;
    public event Func<Task>? CaptureStopping;

    public bool IsRunning { get; private set; }

    public SessionHandle? Session { get; private set; }

    public Task<SessionHandle> StartAsync(string sessionDirectory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Session is not null) throw new InvalidOperationException("A recording is already running.");
        Add(systemSource, Path.Combine(sessionDirectory, SessionAudio.SystemFile), false);
        if (microphoneSource is not null) Add(microphoneSource, Path.Combine(sessionDirectory, SessionAudio.MicrophoneFile), true);
        paused = false;
        stop = new CancellationTokenSource();
        var stopping = stop.Token;
        copying = Task.Run(() => CopyAsync(stopping));
        Session = new SessionHandle(sessionDirectory);
        IsRunning = true;
        CaptureStarted?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(Session);
    }

    public Task PauseAsync()
    {
        lock (gate) paused = true;
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        lock (gate) paused = false;
        return Task.CompletedTask;
    }

    public async Task<CaptureStopResult> StopAsync()
    {
        if (stop is null) throw new InvalidOperationException("No recording is running.");
        await stop.CancelAsync();
        await copying;
        IsRunning = false;
        try { await AudioRecorder.RaiseStoppingAsync(CaptureStopping); }
        finally
        {
            foreach (var (source, file, _) in tracks) { file.Dispose(); source.Dispose(); }
            tracks.Clear();
            stop.Dispose();
            stop = null;
            Session = null;
        }
        return new CaptureStopResult(0, 0);
    }

    public float TakeMicrophonePeak()
    {
        lock (gate)
        {
            var loudest = peak;
            peak = 0;
            return loudest;
        }
    }

    void Add(string source, string file, bool isMicrophone)
    {
        var reader = new WaveFileReader(source);
        var writer = new WaveFileWriter(file, reader.WaveFormat);
        writer.Flush();
        tracks.Add((reader, writer, isMicrophone));
    }

    async Task CopyAsync(CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        for (var block = 0; ; block++)
        {
            var due = TimeSpan.FromMilliseconds(block * BlockMs / Speed) - clock.Elapsed;
            try { if (due > TimeSpan.Zero) await Task.Delay(due, token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            var copied = false;
            foreach (var (source, file, isMicrophone) in tracks)
            {
                var format = source.WaveFormat;
                var buffer = new byte[format.AverageBytesPerSecond * BlockMs / 1000 / format.BlockAlign * format.BlockAlign];
                var read = source.Read(buffer, 0, buffer.Length);
                if (read == 0) continue;
                copied = true;
                lock (gate)
                {
                    if (paused) continue;
                    file.Write(buffer, 0, read);
                    file.Flush();
                    if (isMicrophone) peak = Math.Max(peak, AudioRecorder.Peak(buffer.AsSpan(0, read), format));
                }
            }
            if (!copied) return;
        }
    }
}
