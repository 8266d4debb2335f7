namespace Telranex.Core.Output;

/// <summary>What a notification to the user is about, which sets how it is shown.</summary>
public enum NotificationKind { Information, Warning, Error }
