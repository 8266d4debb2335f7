using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

internal static class LocalProcess
{
    internal const string ProgressPrefix = "TelranexProgress:";

    /// <summary>
    /// Reports a unit count as a whole percent on its own line, which RunAsync
    /// turns back into a fractional progress value. Printing only on change
    /// keeps a long run to at most a hundred lines of output, and counting
    /// <paramref name="done"/> is what lets a stage report where it is moving
    /// instead of the piece of it currently running.
    /// </summary>
    internal static void ReportProgress(long done, long total, ref int last)
    {
        // Integer division truncates: 199 of 200 prints 99, so 100 appears only when done reaches
        // total. A non-positive total always reports 0.
        int percent = total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
        // Only increases are printed, so a repeated or falling percent emits nothing and last
        // never decreases.
        if (percent <= last)
        {
            return;
        }
        last = percent;
        Console.WriteLine(ProgressPrefix + percent.ToString(CultureInfo.InvariantCulture));
        // Flush pushes each line through the redirected pipe immediately, so the parent sees
        // progress while the run continues.
        Console.Out.Flush();
    }

    internal static async Task<string> RunAsync(ProcessStartInfo start, CancellationToken token, Action<double>? progress = null)
    {
        token.ThrowIfCancellationRequested();
        // Redirection requires UseShellExecute to be false.
        start.UseShellExecute = false;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.CreateNoWindow = true;
        start.StandardOutputEncoding = Encoding.UTF8;
        start.StandardErrorEncoding = Encoding.UTF8;
        using Process process = Process.Start(start) ?? throw new ProcessingFailure(
            FailureKind.Transient, Localized.T("Could not launch local transcription.", "Impossibile avviare la trascrizione locale."));
        // A transcription is the concurrent demand that can use the machine for
        // minutes; the model tolerates slow inference, a player does not, so the
        // two cannot fairly share a core. Idle is only a request, and a GPU
        // stage ignores it outright: the graphics queue has no priority to set.
        ChildProcessJob.Attach(process);
        // The child may already have exited, or access may be refused; either way it keeps its
        // default priority.
        try
        {
            process.PriorityClass = ProcessPriorityClass.Idle;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        using CancellationTokenRegistration registration = token.Register(() =>
        {
            try
            {
                // Kill(true) ends the whole process tree; InvalidOperationException means it
                // already exited.
                process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }
        });
        // Both streams are drained concurrently with the wait so a full pipe buffer cannot block
        // the child.
        Task<string> outputTask = progress is null ? process.StandardOutput.ReadToEndAsync(token) : ReadAsync(process.StandardOutput, progress, token);
        Task<string> errorTask = process.StandardError.ReadToEndAsync(token);
        try
        {
            await process.WaitForExitAsync(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // After a cancel the child is awaited without the token so it has fully exited before
            // the exception leaves and disposal runs.
            await process.WaitForExitAsync().ConfigureAwait(false);
            throw;
        }
        string output = await outputTask.ConfigureAwait(false);
        string error = await errorTask.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            throw new ProcessingFailure(
                process.ExitCode < 0 ? FailureKind.Transient : FailureKind.Permanent,
                Localized.T("Local transcription failed: ", "Trascrizione locale non riuscita: ") + $"({process.ExitCode}) {error.Trim()}");
        }
        return output;
    }

    private static async Task<string> ReadAsync(StreamReader reader, Action<double> progress, CancellationToken token)
    {
        StringBuilder output = new();
        for (string? line = await reader.ReadLineAsync(token).ConfigureAwait(false); line is not null; line = await reader.ReadLineAsync(token).ConfigureAwait(false))
        {
            if (line.StartsWith(ProgressPrefix, StringComparison.Ordinal))
            {
                // NumberStyles.None rejects signs and spaces; a malformed progress line is still
                // dropped from the output.
                if (int.TryParse(line.AsSpan(ProgressPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int percent))
                {
                    progress(Math.Clamp(percent / 100.0, 0, 1));
                }
                continue;
            }
            output.AppendLine(line);
        }
        return output.ToString();
    }
}
