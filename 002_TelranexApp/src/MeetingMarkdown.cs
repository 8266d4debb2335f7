/*
 * Shared Markdown pipeline and timestamp patterns for meeting text.
 */
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.EmphasisExtras;

namespace Telranex.App;

internal static class MeetingMarkdown
{
    /// <summary>
    /// Disables raw HTML, so HTML in the source is not rendered as markup.
    /// </summary>
    internal static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .UseTaskLists()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)
        .Build();

    /// <summary>
    /// Matches whole lines like "[1:05]" or "[1:05:30] Ana:"; group 1 captures the time, group 2
    /// the optional speaker.
    /// </summary>
    internal static readonly Regex TurnHeading = new(
        @"^\[(\d+:\d{2}(?::\d{2})?)\](?: (.+):)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Finds inline "[12:34]" or "[12:34:56]"; the first part takes up to three digits, later parts
    /// 00–59.
    /// </summary>
    internal static readonly Regex Citation = new(
        @"\[([0-9]{1,3}):([0-5][0-9])(?::([0-5][0-9]))?\]",
        RegexOptions.CultureInvariant);
}
