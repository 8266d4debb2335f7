using System.Text.Json.Serialization;

namespace Telranex.Core.Configuration;

/// <summary>What a language pass is for, so each can be switched off on its own.</summary>
public enum EgressPurpose { Summary, SpeakerNames }

/// <summary>
/// The user's settings. The JSON names are the snake_case keys of the settings file.
/// </summary>
public sealed class AppSettings
{
    [JsonPropertyName("recordings_dir")]
    public string RecordingsDirectory { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telranex Data", "Recordings");

    [JsonPropertyName("keep_audio")] public bool KeepAudio { get; set; } = true;
    [JsonPropertyName("start_at_login")] public bool StartAtLogin { get; set; }
    [JsonPropertyName("tray_icon")] public bool TrayIcon { get; set; } = true;
    [JsonPropertyName("taskbar_icon")] public bool TaskbarIcon { get; set; } = true;
    [JsonPropertyName("analytics")] public bool Analytics { get; set; }
    /// <summary>The user's own name, given to the microphone's speaker.</summary>
    [JsonPropertyName("user_name")] public string? UserName { get; set; }
    [JsonPropertyName("transcript_echo_filter")] public bool TranscriptEchoFilter { get; set; } = true;
    /// <summary>The code of the language the program's own text is in: "it" is Italian, anything else English.</summary>
    [JsonPropertyName("interface_language")] public string? InterfaceLanguage { get; set; }
    [JsonPropertyName("check_for_updates")] public bool CheckForUpdates { get; set; } = true;
    [JsonPropertyName("transcription")] public TranscriptionSettings Transcription { get; set; } = new();
    [JsonPropertyName("summary")] public SummarySettings Summary { get; set; } = new();
    [JsonPropertyName("speaker_names")] public SpeakerNameSettings SpeakerNames { get; set; } = new();
    [JsonPropertyName("auto_record")] public AutoRecordSettings AutoRecord { get; set; } = new();
}

public sealed class TranscriptionSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    /// <summary>The spoken language's code; null lets the recogniser detect it.</summary>
    [JsonPropertyName("language")] public string? Language { get; set; }
}

public sealed class SummarySettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
    /// <summary>The summary's language code; null writes it in the transcript's language.</summary>
    [JsonPropertyName("language")] public string? Language { get; set; }
    /// <summary>Null or blank uses the default template.</summary>
    [JsonPropertyName("template")] public string? Template { get; set; }
}

public sealed class SpeakerNameSettings
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
}

/// <summary>Which apps start a recording on their own when they use the microphone.</summary>
public sealed class AutoRecordSettings
{
    /// <summary>The call apps the program knows, each with the executables it runs as.</summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<string> Executables)> DefaultApps { get; } =
    [
        ("Zoom", ["Zoom.exe"]),
        ("Microsoft Teams", ["ms-teams.exe", "Teams.exe"]),
        ("Google Chrome", ["chrome.exe"]),
        ("Microsoft Edge", ["msedge.exe"]),
        ("Firefox", ["firefox.exe"]),
        ("Slack", ["slack.exe"]),
        ("Discord", ["Discord.exe"]),
        ("Webex", ["CiscoCollabHost.exe"]),
        ("WhatsApp", ["WhatsApp.exe"]),
    ];

    public static IReadOnlyList<string> DefaultCallProcesses { get; } =
        [.. DefaultApps.SelectMany(app => app.Executables)];

    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("call_processes")] public List<string> CallProcesses { get; set; } = [.. DefaultCallProcesses];
    [JsonPropertyName("ignore_processes")] public List<string> IgnoreProcesses { get; set; } = [];
    /// <summary>An automatic recording shorter than this is not kept.</summary>
    [JsonPropertyName("min_duration_seconds")] public int MinDurationSeconds { get; set; } = 60;
    /// <summary>An automatic recording stops after this long.</summary>
    [JsonPropertyName("max_duration_minutes")] public int MaxDurationMinutes { get; set; } = 240;

    /// <summary>
    /// Moves a process to the call list or to the ignore list; every entry of the same
    /// normalized name leaves the other list, so the process stays listed either way.
    /// </summary>
    public void SetMonitored(string process, bool enabled)
    {
        var name = Recording.CallProcessMatcher.Normalize(process);
        bool Same(string entry) => Recording.CallProcessMatcher.Normalize(entry).Equals(name, StringComparison.OrdinalIgnoreCase);
        CallProcesses.RemoveAll(Same);
        IgnoreProcesses.RemoveAll(Same);
        (enabled ? CallProcesses : IgnoreProcesses).Add(process);
    }
}
