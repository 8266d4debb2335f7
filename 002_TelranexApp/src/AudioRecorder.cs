using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Telranex.Core.Processing;
using Telranex.Core.Recording;
using Telranex.Core.Sessions;

namespace Telranex.App;

/// <summary>
/// The recorder on Windows: the default microphone through WASAPI capture and what the computer
/// plays through loopback capture, each into its WAV file in the meeting folder. A file begins
/// when its device delivers its first buffer, which gives the track's offset on the meeting clock;
/// the clock stands still while paused, and the audio of a pause is dropped.
/// </summary>
internal sealed class AudioRecorder : IRecorder
{
    /// <summary>
    /// Loopback delivers nothing while nothing plays: a track this far behind the meeting clock is
    /// filled with silence, so it stays in step with the other.
    /// </summary>
    const int GapMs = 200;

    readonly object gate = new();
    readonly Stopwatch clock = new();
    Track? microphone, system;
    Timer? flusher;
    bool paused;
    float peak;

    public event EventHandler? CaptureStarted;
    public event Func<Task>? CaptureStopping;

    public bool IsRunning { get; private set; }

    public SessionHandle? Session { get; private set; }

    public Task<SessionHandle> StartAsync(string sessionDirectory, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Session is not null) throw new InvalidOperationException("A recording is already running.");
        try
        {
            microphone = new Track(Path.Combine(sessionDirectory, SessionAudio.MicrophoneFile), new WasapiCapture());
            system = new Track(Path.Combine(sessionDirectory, SessionAudio.SystemFile), new WasapiLoopbackCapture());
            foreach (var track in new[] { microphone, system })
            {
                track.Capture.DataAvailable += (_, data) => Write(track, data.Buffer.AsSpan(0, data.BytesRecorded));
                track.Capture.RecordingStopped += (_, _) => track.Stopped.TrySetResult();
            }
            paused = false;
            peak = 0;
            clock.Restart();
            microphone.Capture.StartRecording();
            system.Capture.StartRecording();
        }
        catch
        {
            Close();
            throw;
        }
        flusher = new Timer(_ => Flush(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        Session = new SessionHandle(sessionDirectory);
        IsRunning = true;
        CaptureStarted?.Invoke(this, EventArgs.Empty);
        return Task.FromResult(Session);
    }

    public Task PauseAsync()
    {
        lock (gate) { paused = true; clock.Stop(); }
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        lock (gate) { paused = false; if (IsRunning) clock.Start(); }
        return Task.CompletedTask;
    }

    public async Task<CaptureStopResult> StopAsync()
    {
        if (Session is null || microphone is null || system is null)
            throw new InvalidOperationException("No recording is running.");
        flusher?.Dispose();
        flusher = null;
        IsRunning = false;
        lock (gate) clock.Stop();
        microphone.Capture.StopRecording();
        system.Capture.StopRecording();
        try
        {
            await Task.WhenAll(microphone.Stopped.Task, system.Stopped.Task).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (TimeoutException) { }
        Flush();
        var result = new CaptureStopResult(microphone.OffsetMs, system.OffsetMs);
        try { await RaiseStoppingAsync(CaptureStopping).ConfigureAwait(false); }
        finally
        {
            Close();
            Session = null;
        }
        return result;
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

    /// <summary>Awaits every handler of CaptureStopping, each one called once.</summary>
    internal static Task RaiseStoppingAsync(Func<Task>? handlers) => handlers is null
        ? Task.CompletedTask
        : Task.WhenAll(handlers.GetInvocationList().Cast<Func<Task>>().Select(handler => handler()));

    /// <summary>
    /// The loudest sample of a buffer, 0..1. WASAPI's shared mode delivers 32-bit float; 16-bit PCM
    /// is read too, other formats count as silent.
    /// </summary>
    internal static float Peak(ReadOnlySpan<byte> data, WaveFormat format)
    {
        float loudest = 0;
        if (format.BitsPerSample == 32)
            foreach (var sample in MemoryMarshal.Cast<byte, float>(data)) loudest = Math.Max(loudest, Math.Abs(sample));
        else if (format.BitsPerSample == 16)
            foreach (var sample in MemoryMarshal.Cast<byte, short>(data)) loudest = Math.Max(loudest, Math.Abs(sample / 32768f));
        return Math.Min(1, loudest);
    }

    void Write(Track track, ReadOnlySpan<byte> data)
    {
        lock (gate)
        {
            if (paused || track.Closed || data.IsEmpty) return;
            var format = track.Capture.WaveFormat;
            if (track.Writer is null)
            {
                track.Writer = new WaveFileWriter(track.Path, format);
                track.OffsetMs = (int)clock.ElapsedMilliseconds;
                // Flushed at once, so a live reader finds the header whole.
                track.Writer.Flush();
            }
            else FillGap(track, data.Length * 1000L / format.AverageBytesPerSecond);
            track.Writer.Write(data);
            if (track == microphone) peak = Math.Max(peak, Peak(data, format));
        }
    }

    /// <summary>Silence up to the meeting clock, less what is about to be written, once the track lags by GapMs.</summary>
    void FillGap(Track track, long comingMs)
    {
        if (track.Writer is not { } writer) return;
        var format = writer.WaveFormat;
        var missingMs = clock.ElapsedMilliseconds - track.OffsetMs - writer.Length * 1000 / format.AverageBytesPerSecond - comingMs;
        if (missingMs <= GapMs) return;
        var bytes = missingMs * format.AverageBytesPerSecond / 1000 / format.BlockAlign * format.BlockAlign;
        var silence = new byte[Math.Min(bytes, format.AverageBytesPerSecond)];
        for (var left = bytes; left > 0; left -= silence.Length)
            writer.Write(silence, 0, (int)Math.Min(left, silence.Length));
    }

    /// <summary>Brings each file's header up to date, so a live reader sees all written so far.</summary>
    void Flush()
    {
        lock (gate)
        {
            foreach (var track in new[] { microphone, system })
            {
                if (track?.Writer is null || track.Closed) continue;
                if (!paused) FillGap(track, 0);
                track.Writer.Flush();
            }
        }
    }

    void Close()
    {
        lock (gate)
        {
            foreach (var track in new[] { microphone, system })
            {
                if (track is null) continue;
                track.Closed = true;
                track.Writer?.Dispose();
                track.Capture.Dispose();
            }
            microphone = system = null;
        }
    }

    sealed class Track(string path, IWaveIn capture)
    {
        internal string Path { get; } = path;
        internal IWaveIn Capture { get; } = capture;
        internal TaskCompletionSource Stopped { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal WaveFileWriter? Writer { get; set; }
        internal int OffsetMs { get; set; }
        internal bool Closed { get; set; }
    }
}
