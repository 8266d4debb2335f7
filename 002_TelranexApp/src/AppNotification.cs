/*
 * Immutable notification data: title, message, kind, plus optional recording folder and transcript
 * flag.
 */
using Telranex.Core;
using Telranex.Core.Output;

namespace Telranex.App;

public sealed record AppNotification(
    string Title,
    string Message,
    NotificationKind Kind,
    string? RecordingDirectory = null,
    bool ShowTranscript = false);
