namespace Telranex.App;

/// <summary>
/// One entry of the notification bell. Key tells notices apart across refreshes; Meeting is the
/// title shown above the text and Directory the meeting a click opens; Action names the button
/// that Run runs; Dismiss is called when the user sets the notice aside.
/// </summary>
internal sealed record AppNotice(
    string Key,
    string Text,
    Ui.Tone Tone,
    string? Meeting = null,
    string? Directory = null,
    string? Action = null,
    Action? Run = null,
    Action? Dismiss = null);
