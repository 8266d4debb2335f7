using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Runs each runtime's own device listing and reads whether it reports a
/// usable GPU. The listing is given five seconds; null means the probe could
/// not decide.
/// </summary>
internal static class LiteModeProbe
{
    internal static Task<bool?> HasUsableGpuAsync(string speechRuntimeDirectory, CancellationToken token) =>
        ProbeAsync(Path.Combine(speechRuntimeDirectory, "transcribe-cli.exe"), ParseSpeechDevices, token);

    internal static Task<bool?> HasUsableSummaryGpuAsync(string summaryServerPath, CancellationToken token) =>
        ProbeAsync(summaryServerPath, ParseSummaryDevices, token);

    private static Task<bool?> ProbeAsync(string executable, Func<string, bool?> parse, CancellationToken token) =>
        Task.Run<bool?>(async () =>
        {
            if (!File.Exists(executable))
            {
                return null;
            }
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline is linked to the caller's token, so either source cancels the run; only
            // the deadline case is turned into null below.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            ProcessStartInfo start = new(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable)!
            };
            start.ArgumentList.Add("--list-devices");
            try
            {
                return parse(await LocalProcess.RunAsync(start, deadline.Token).ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                return null;
            }
            catch (Exception exception) when (exception is Win32Exception or IOException or ProcessingFailure)
            {
                return null;
            }
        }, token);

    /// <summary>
    /// Transcribe-cli counts before it names: "N compute device(s):" followed
    /// by exactly N devices, in priority order. Missing, empty or truncated
    /// output is undecidable rather than lite, so a runtime that ever renames
    /// a field falls back to ordinary selection instead of wrongly warning.
    /// </summary>
    internal static bool? ParseSpeechDevices(string output)
    {
        // Without Multiline the caret anchors at the start of output, so the count must be the
        // very first line.
        Match header = Regex.Match(output, @"^([0-9]+) compute device\(s\):\r?\n");
        // A missing header gives an empty group and fails the parse; zero devices is treated as
        // undecidable, not lite.
        if (!int.TryParse(header.Groups[1].Value, out int expected) || expected == 0)
        {
            return null;
        }
        MatchCollection devices = Regex.Matches(output, @"^ +name=\S+ +kind=(\S+) +type=(cpu|gpu|igpu|accel) +id=", RegexOptions.Multiline);
        // A count mismatch means output was cut or a line format changed. Example: header says 2,
        // one line matches, result is null.
        return devices.Count == expected
            ? devices.Any(device => device.Groups[1].Value == "vulkan" && device.Groups[2].Value is "gpu" or "igpu")
            : null;
    }

    /// <summary>
    /// The summary server prints its device list behind a literal "Available devices:"
    /// line, one "Vulkan&lt;n&gt;: " entry per named GPU, or a lone "(none)".
    /// Output without that line, or with neither form after it, is an unknown.
    /// </summary>
    internal static bool? ParseSummaryDevices(string output)
    {
        using StringReader reader = new(output);
        if (reader.ReadLine() != "Available devices:")
        {
            return null;
        }
        // Trim lets "(none)" match even with surrounding blank lines or trailing newline.
        string rest = reader.ReadToEnd().Trim();
        if (rest == "(none)")
        {
            return false;
        }
        return Regex.IsMatch(rest, @"^ *Vulkan[0-9]+: .+", RegexOptions.Multiline) ? true : null;
    }
}
