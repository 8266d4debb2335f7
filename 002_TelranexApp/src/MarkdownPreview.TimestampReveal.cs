using System.Windows.Threading;

namespace Telranex.App;

internal sealed partial class MarkdownPreview
{
    /// <summary>
    /// Reveals the turn spoken at <paramref name="moment"/> once layout has caught up, keeping a
    /// row already in sight where it is. Several moves before then fold into one, at the latest moment.
    /// </summary>
    internal void QueueTimestampReveal(TimeSpan moment)
    {
        var queued = timestampReveal is not null;
        timestampReveal = (Document, moment);
        if (!queued) Dispatcher.InvokeAsync(RevealPendingTimestamp, DispatcherPriority.Loaded);
    }

    /// <summary>A block's own Markdown, as written in <paramref name="source"/>.</summary>
    internal static string SourceText(string source, Markdig.Syntax.Block block) =>
        block.Span.IsEmpty ? "" : source.Substring(block.Span.Start, block.Span.Length);
}
