using NAudio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Telranex.App;

/// <summary>
/// Plays one captured file and seeks it without leaving the playback device.
/// </summary>
internal sealed class AudioPlayback: IDisposable, ISampleProvider
{
    private readonly AudioFileReader reader;
    private readonly WaveOut output;
    private readonly VolumeSampleProvider volume;
    private TimeSpan seekPosition;
    private long seekBytes;
    /// <summary>Completes when WaveOut has left playback.</summary>
    private TaskCompletionSource? playbackStopped;
    private bool disposed;
    /// <summary>Byte position where an excerpt stops before it reaches the file's end.</summary>
    private long excerptEndBytes = long.MaxValue;

    public AudioPlayback(string path, TimeSpan from)
    {
        reader = new AudioFileReader(path);

        try
        {
            output = new WaveOut();
            // The source passed here is this object, so playback reads go through the excerpt
            // limit in Read.
            volume = new VolumeSampleProvider(LevelForListening(reader, this));
            output.Init(volume.ToWaveProvider());
            output.PlaybackStopped += (_, _) => playbackStopped?.TrySetResult();
            Position = from;
        }
        catch
        {
            // output is still null if the WaveOut constructor threw.
            output?.Dispose();
            reader.Dispose();
            throw;
        }
    }

    /// <summary>Duration of the audio file.</summary>
    public TimeSpan Length => reader.TotalTime;

    /// <summary>Volume from 0.0 to 1.0.</summary>
    public float Volume
    {
        get => volume.Volume;
        set => volume.Volume = value;
    }

    /// <summary>True while the output is actually playing.</summary>
    public bool IsPlaying => !disposed && output.PlaybackState == PlaybackState.Playing;

    WaveFormat ISampleProvider.WaveFormat => reader.WaveFormat;

    /// <summary>Plays a snippet without copying it to a temporary file.</summary>
    int ISampleProvider.Read(Span<float> buffer)
    {
        if (excerptEndBytes == long.MaxValue)
        {
            return reader.Read(buffer);
        }

        // The excerpt limit is in reader bytes, and each float sample is four bytes. A zero or
        // negative remainder ends the stream, and WaveOut then raises PlaybackStopped.
        long samples = Math.Max(0, excerptEndBytes - reader.Position) / sizeof(float);

        return samples <= 0 ? 0 : reader.Read(buffer[..(int)Math.Min(buffer.Length, samples)]);
    }

    /// <summary>Chooses the gain only after the source has gone through the same mono mix as playback.</summary>
    internal static ISampleProvider LevelForListening(AudioFileReader reader, ISampleProvider source)
    {
        if (source.WaveFormat.Channels == 2)
        {
            source = source.ToMono();
        }

        ISampleProvider preview = reader.WaveFormat.Channels == 2 ? reader.ToMono() : reader;
        long position = reader.Position;
        float peak = 0;
        // Half a second of samples per probe, across all channels of the preview. For 48 kHz mono
        // that is 24000 floats.
        float[] levels = new float[preview.WaveFormat.SampleRate / 2 * preview.WaveFormat.Channels];
        long span = Math.Max(0, reader.TotalTime.Ticks - TimeSpan.TicksPerSecond / 2);
        // One probe per half second of audio, from 1 up to 8, spread evenly from the start to half
        // a second before the end.
        int previews = (int)Math.Clamp(span / (TimeSpan.TicksPerSecond / 2) + 1, 1, 8);

        // Probing stops once any window peaks at 0.5 or more, because a loud recording needs no
        // further measurement.
        for (int i = 0; i < previews && peak < 0.5f; i++)
        {
            reader.CurrentTime = TimeSpan.FromTicks(span * i / Math.Max(1, previews - 1));
            int count = preview.Read(levels);
            peak = Math.Max(peak, AudioPreprocessor.SamplePeak(levels.AsSpan(0, count)));
        }

        // Probing moves the shared reader, so its position is restored before playback reads from
        // it.
        reader.Position = position;
        float gain = AudioPreprocessor.ListeningGain(peak);
        return gain <= 1 ? source : new ListeningLevel(source, gain);
    }

    /// <summary>Current playback position.</summary>
    public TimeSpan Position
    {
        get
        {
            if (disposed)
            {
                return TimeSpan.Zero;
            }

            if (DevicePosition() is not { } pulledBytes)
            {
                return reader.CurrentTime;
            }

            // GetPosition counts bytes since the device started and does not reset on a seek.
            // Subtracting the count taken at the seek gives the elapsed time since seekPosition.
            long bytes = Math.Max(0, pulledBytes - seekBytes);

            // The result is capped at the excerpt end or the file length, so device bytes still
            // queued past the end never show a later position.
            return TimeSpan.FromSeconds(Math.Min(excerptEndBytes == long.MaxValue ? Length.TotalSeconds : (double)excerptEndBytes / reader.WaveFormat.AverageBytesPerSecond, seekPosition.TotalSeconds + bytes / (double)output.OutputWaveFormat.AverageBytesPerSecond));
        }
        set => Seek(value);
    }

    /// <summary>
    /// Repositions the source while playback is stopped; NAudio retains data it has
    /// already buffered after the device drops its back-end pointer.
    /// </summary>
    public void Seek(TimeSpan value, TimeSpan? excerptEnd = null)
    {
        bool playing = IsPlaying;
        output.Stop();
        // The reader is moved only after the callback thread has stopped pulling from it.
        WaitForPlaybackToStop();
        TimeSpan end = reader.TotalTime;
        excerptEndBytes = long.MaxValue;

        if (excerptEnd is { } requestedEnd)
        {
            end = requestedEnd < end ? requestedEnd : end;
            long bytes = (long)(end.TotalSeconds * reader.WaveFormat.AverageBytesPerSecond);
            // Rounding down to BlockAlign keeps the limit on a whole sample frame, so every
            // channel stops together.
            excerptEndBytes = bytes - bytes % reader.WaveFormat.BlockAlign;
        }

        // The start is clamped to the range from zero to the end, and end is the excerpt end when
        // one is given.
        seekPosition = value < TimeSpan.Zero ? TimeSpan.Zero : value > end ? end : value;
        reader.CurrentTime = seekPosition;
        // DevicePosition falls back to zero when the device reports an error.
        seekBytes = DevicePosition() ?? 0;

        if (playing)
        {
            Play();
        }
    }

    private long? DevicePosition()
    {
        try
        {
            return output.GetPosition();
        }
        catch (MmException)
        {
            return null;
        }
    }

    /// <summary>Stopping the output is asynchronous inside NAudio's playback callback.</summary>
    private void WaitForPlaybackToStop()
    {
        // When no playback has been started, there is nothing to wait for.
        if (playbackStopped is not null && !playbackStopped.Task.Wait(TimeSpan.FromSeconds(1)))
        {
            throw new InvalidOperationException("The audio output did not stop in time.");
        }
    }

    /// <summary>Starts or resumes playback.</summary>
    public void Play()
    {
        if (output.PlaybackState == PlaybackState.Stopped)
        {
            // PlaybackStopped from the previous run must have fired before a new completion source
            // replaces the old one.
            WaitForPlaybackToStop();
            playbackStopped = new();
        }

        output.Play();
    }

    /// <summary>Pauses playback without releasing the file.</summary>
    public void Pause()
    {
        if (output.PlaybackState == PlaybackState.Playing)
        {
            output.Pause();
        }
    }

    /// <summary>True for audio-device and file problems that should appear in the normal error surface.</summary>
    public static bool IsPlaybackProblem(Exception exception) =>
        exception is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or FormatException
            or InvalidOperationException
            or NotSupportedException
            or ArgumentException
            or COMException
            or MmException;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The flag is set first, so IsPlaying and Position stop touching the device once it is
        // disposed.
        disposed = true;
        output.Dispose();
        reader.Dispose();
    }

    /// <summary>Raises quiet program audio while keeping clipping off.</summary>
    private sealed class ListeningLevel(ISampleProvider source, float gain): ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(Span<float> buffer)
        {
            int count = source.Read(buffer);

            foreach (ref float sample in buffer[..count])
            {
                float amplified = sample * gain;
                float overshoot = Math.Abs(amplified) - 0.8f;
                // Past |x| = 0.8 the curve is 1 - 0.04/(0.2 + overshoot), which equals 0.8 at the
                // knee and only approaches 1, so it never clips. For example, an amplified 1.2
                // becomes 1 - 0.04/0.6, about 0.933.
                sample = overshoot <= 0 ? amplified : MathF.CopySign(1 - .04f / (.2f + overshoot), amplified);
            }

            return count;
        }
    }
}
