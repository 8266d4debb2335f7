using System.Text;
using System.Text.RegularExpressions;
using Telranex.Core.Localization;

namespace Telranex.App;

/// Turning the app's Markdown into plain text people can read in a mail or a message, and the mailto
/// link that creates one with the fields already filled in.
internal static partial class RecordingMail
{
    /// The longest mailto link the app hands out.
    internal const int MaxLink = 30_000;

    /// The mailto address for a message leaving these fields empty and the body filled in.
    internal static string Link(string subject, string body) =>
        "mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body.ReplaceLineEndings("\r\n"));

    /// The body of a message whose text waits on the clipboard to be pasted in.
    internal static string PasteHint(string title, string kind) =>
        title + "\r\n\r\n" + Localized.T($"The {kind.ToLowerInvariant()} is on the clipboard: press Ctrl+V here to paste it.",
                                         $"Il testo ({kind.ToLowerInvariant()}) è negli appunti: premi Ctrl+V qui per incollarlo.");

    /// The Markdown as plain text: the title and the sections, the lists with their indentation, tables,
    /// quotations and the sentences written in it, without the signs themselves.
    internal static string Summary(string title, string markdown)
    {
        // The title is trimmed and followed by one blank line; Tidy later folds any extra blank
        // lines the first heading adds.
        var sb = new StringBuilder(title.Trim()).Append("\n\n");
        // Line endings are unified first so a CRLF source splits into the same lines as an LF one,
        // with no stray carriage returns.
        foreach (string source in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            string line = source.TrimEnd();
            Match heading; Match bullet; Match number;
            // The checks run in this order on purpose: a rule such as "- - -" or "* * *" would
            // also read as a bullet, so a line that is a rule is never taken for one and falls
            // through to Rule.
            if ((heading = Heading().Match(line)).Success)
            {   // a heading under the title, set apart with a blank line; the top levels in capitals
                string text = Inline(heading.Groups[2].Value);
                // Only # and ## are capitalised, using the current culture so letters outside
                // ASCII change case as the reader expects.
                sb.Append('\n').Append(heading.Groups[1].Length <= 2 ? text.ToUpper(System.Globalization.CultureInfo.CurrentCulture) : text).Append('\n');
            }
            else if (!Rule().IsMatch(line) && (bullet = Bullet().Match(line)).Success)
            {   // the indentation is the structure; nested items get a different bullet
                // Two spaces or one tab count as one level; "    - item" gives depth 2 and so 8
                // spaces of indentation, "   - item" rounds down to depth 1.
                int depth = bullet.Groups[1].Value.Replace("\t", "  ").Length / 2;
                sb.Append(new string(' ', depth * 4)).Append(depth == 0 ? "• " : "◦ ").Append(Inline(bullet.Groups[2].Value)).Append('\n');
            }
            else if ((number = Numbered().Match(line)).Success)
            {   // a numbered item keeps its number, written with a full stop
                int depth = number.Groups[1].Value.Replace("\t", "  ").Length / 2;
                sb.Append(new string(' ', depth * 4)).Append(number.Groups[2].Value).Append(". ").Append(Inline(number.Groups[3].Value)).Append('\n');
            }
            else if (Rule().IsMatch(line))
            {   // a break between sections becomes a drawn line
                sb.Append("────────────\n");
            }
            else if (line.StartsWith('|'))
            {   // a table's row is its cells in turn; the alignment line between them is dropped
                // A divider row such as "|---|:---:|" matches and is skipped; every other row is
                // split on each pipe, so a pipe inside a cell also splits it.
                if (!TableDivider().IsMatch(line))
                    sb.Append(string.Join("  ·  ", line.Trim('|').Split('|').Select(cell => Inline(cell.Trim())))).Append('\n');
            }
            else if (line.StartsWith('>'))
            {   // a quotation, set off by indentation
                // All leading '>' and spaces go, so nested quotations flatten to one level of
                // indentation.
                sb.Append("    ").Append(Inline(line.TrimStart('>', ' '))).Append('\n');
            }
            else
            {
                sb.Append(Inline(line)).Append('\n');
            }
        }
        return Tidy(sb.ToString());
    }

    /// A typed chat as plain text: each turn its own heading and what was said under it. A heading of the
    /// form "[stamp] Role:" is written as the role followed by the stamp.
    internal static string Transcript(string title, IReadOnlyList<(string Heading, string Text)> turns)
    {
        var sb = new StringBuilder(title.Trim()).Append("\n\n");
        foreach ((string heading, string text) in turns)
        {
            Match at = TurnHeading().Match(heading.Trim());
            // "[10:02] Assistant:" becomes "Assistant · 10:02"; "[10:02]" alone keeps only the
            // stamp, and a heading that does not fit is used trimmed as it is.
            string said = !at.Success ? heading.Trim() : at.Groups[2].Success ? at.Groups[2].Value.Trim() + " · " + at.Groups[1].Value : at.Groups[1].Value;
            sb.Append(said).Append('\n').Append(text.Trim()).Append("\n\n");
        }
        return Tidy(sb.ToString());
    }

    /// The inline signs taken out: the escapes give their character back, a link keeps only its words when
    /// they are the address or it has none and adds the address otherwise, and emphasis and code marks are dropped.
    private static string Inline(string line)
    {
        // Each escaped sign is set aside as a private-use character first, so no pass below
        // takes it for a mark, and is given back last.
        line = Escaped().Replace(line, m => ((char)(0xE000 + m.Groups[1].Value[0])).ToString());
        line = Link().Replace(line, m => { string text = m.Groups[1].Value, href = m.Groups[2].Value.Trim('<', '>'); return text == href || href.Length == 0 ? text : $"{text} ({href})"; });
        // Strong runs before Emphasis so "**a**" is not read as two single-star spans.
        line = Strong().Replace(line, "$2");
        line = Emphasis().Replace(line, "$1");
        line = Code().Replace(line, "$1");
        return string.Concat(line.Select(c => c is >= '\uE000' and < '\uE080' ? (char)(c - 0xE000) : c));
    }

    /// Runs of blank lines fold into one, and the ends are trimmed.
    private static string Tidy(string text) => ExtraBlankLines().Replace(text, "\n\n").Trim();

    [GeneratedRegex(@"^(#{1,6})\s+(.*?)(?:\s+#+)?$")] private static partial Regex Heading();
    [GeneratedRegex(@"^(\s*)[-*+]\s+(.*)$")] private static partial Regex Bullet();
    [GeneratedRegex(@"^(\s*)(\d+)[.)]\s+(.*)$")] private static partial Regex Numbered();
    /// A break between sections: a line of three or more of the same rule character, on its own.
    [GeneratedRegex(@"^\s*([-*_])(\s*\1){2,}\s*$")] private static partial Regex Rule();
    /// The row between a table's header and its rows, which only sets the alignment.
    [GeneratedRegex(@"^\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)*\|?$")] private static partial Regex TableDivider();
    [GeneratedRegex(@"\[([^\]]*)\]\(([^)]*)\)")] private static partial Regex Link();
    [GeneratedRegex(@"(\*\*|__)(.+?)\1")] private static partial Regex Strong();
    /// <summary>
    /// A single star counts only when not next to a word character or another star and not touching
    /// whitespace inside, so "2 * 3 * 4" and "a*b*c" stay as written.
    /// </summary>
    [GeneratedRegex(@"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])")] private static partial Regex Emphasis();
    [GeneratedRegex(@"`([^`]*)`")] private static partial Regex Code();
    [GeneratedRegex(@"\\([\\`*_{}\[\]()#+\-.!|>])")] private static partial Regex Escaped();
    /// A turn's heading in brackets. Groups are the bracketed stamp, then the optional role after it.
    [GeneratedRegex(@"^\[([^\]]+)\](?:\s+(.+?):)?$")] private static partial Regex TurnHeading();
    /// Three or more line breaks in a row.
    [GeneratedRegex(@"\n{3,}")] private static partial Regex ExtraBlankLines();
}
