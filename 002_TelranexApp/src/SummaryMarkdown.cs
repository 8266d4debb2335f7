/*
 * Converts a WPF FlowDocument into Markdown text. Render walks the top-level blocks and picks each
 * block's form from its type and Tag: an int Tag gives a heading, a string Tag a fenced code
 * block, an empty bordered paragraph a rule, a Section a blockquote, and Lists and Tables their
 * Markdown forms. Inlines are rendered recursively, with literal text escaped and bold, italic or
 * struck text wrapped in markers. Blocks are joined with blank lines and the result is trimmed.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Globalization;
namespace Telranex.App;

internal static partial class SummaryMarkdown
{
    internal static string Render(FlowDocument document) => RenderBlocks(document.Blocks).Trim();

    private static string RenderBlocks(BlockCollection blocks)
    {
        return string.Join("\n\n", blocks.Select(RenderBlock));
    }

    /// <summary>
    /// Arm order matters: tagged paragraphs must match before the plain-paragraph arm. That arm
    /// backslash-escapes a leading #, =, +, -, . or ), including the punctuation after a number
    /// such as "12.", so ordinary text is not read as a heading or a list. A Section prefixes "&gt;
    /// " to every line of its rendered content.
    /// </summary>
    private static string RenderBlock(Block block) => block switch
    {
        Paragraph p when p.Tag is int level => new string('#', level) + " " + RenderInlines(p.Inlines),
        Paragraph p when p.Tag is string lang => CodeBlock(string.Concat(p.Inlines.Select(InlineText)), lang),
        Paragraph { Inlines.Count: 0 } p when p.BorderThickness.Bottom > 0 => "---",
        Paragraph p => BlockMarker().Replace(RenderInlines(p.Inlines), "$1\\$2"),
        List l => RenderList(l),
        Section s => string.Join('\n', RenderBlocks(s.Blocks).Split('\n').Select(line => "> " + line)),
        Table t => RenderTable(t),
        _ => Escape(PlainText(block))
    };

    private static string RenderList(List list)
    {
        // Numbering starts at StartIndex and advances only for Decimal lists; StartIndex 3 gives
        // "3. ", "4. ", "5. ".
        var index = list.StartIndex;
        return string.Join('\n', list.ListItems.Select(item =>
        {
            var body = RenderBlocks(item.Blocks);
            var marker = list.MarkerStyle == TextMarkerStyle.Decimal ? (index++).ToString(CultureInfo.InvariantCulture) + ". " : "- ";
            // A leading checkbox glyph becomes a task marker, so "☑ done" renders as "- [x] done".
            if (body.StartsWith('☑') || body.StartsWith('☐'))
                body = (body[0] == '☑' ? "[x] " : "[ ] ") + body[1..].TrimStart();
            // Continuation lines are indented by the marker's width so they stay inside the item;
            // "10. " gives four spaces.
            return marker + body.Replace("\n", "\n" + new string(' ', marker.Length), StringComparison.Ordinal);
        }));
    }

    private static string RenderTable(Table table)
    {
        var rows = table.RowGroups.SelectMany(group => group.Rows).ToArray();
        if (rows.Length == 0) return "";
        // The first row of the first non-empty row group is the header, and the alignment row is
        // built from its cells only.
        var header = rows[0];
        var separator = TableLine(header.Cells.Select(cell => cell.TextAlignment switch
        {
            System.Windows.TextAlignment.Center => ":---:",
            System.Windows.TextAlignment.Right => "---:",
            _ => "---"
        }));
        // Cell content is flattened to one line because a Markdown table row cannot span lines.
        string Row(TableRow row) => TableLine(row.Cells.Select(cell => RenderBlocks(cell.Blocks).Replace('\n', ' ').Trim()));
        string TableLine(IEnumerable<string> cells) => "| " + string.Join(" | ", cells) + " |";
        return string.Join('\n', new[] { Row(header), separator }.Concat(rows.Skip(1).Select(Row)));
    }

    private static string RenderInlines(InlineCollection inlines) => string.Concat(inlines.Select(RenderInline));

    private static string RenderInline(Inline inline)
    {
        // The Reference's original text is restored only while the visible text still equals
        // Display; edited text is rendered normally.
        if (inline.Tag is Reference reference && InlineText(inline) == reference.Display)
            return Escape(reference.Original);
        if (inline is LineBreak)
            return "  \n";
        // Runs in exactly this font family are emitted as inline code, without escaping.
        if (inline is Run { FontFamily.Source: "Cascadia Mono, Consolas" } code)
            return CodeInline(code.Text);
        var text = inline switch
        {
            Run run => Escape(run.Text),
            Hyperlink { NavigateUri.IsAbsoluteUri: true } link
                when link.NavigateUri.Scheme is "http" or "https" or "mailto" =>
                $"[{RenderInlines(link.Inlines)}](<{link.NavigateUri.AbsoluteUri}>)",
            Span span => RenderInlines(span.Inlines),
            _ => Escape(PlainText(inline))
        };
        // Styling comes from the element type or a locally set value, so only the inline that
        // carries the setting is wrapped.
        if (inline is Bold || inline.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight && weight == FontWeights.Bold)
            text = Wrap(text, "**");
        if (inline is Italic || inline.ReadLocalValue(TextElement.FontStyleProperty) is FontStyle style && style == FontStyles.Italic)
            text = Wrap(text, "*");
        if (inline.ReadLocalValue(Inline.TextDecorationsProperty) is System.Windows.TextDecorationCollection decorations
            && decorations.Any(decoration => decoration.Location == System.Windows.TextDecorationLocation.Strikethrough))
            text = Wrap(text, "~~");
        return text;
    }

    private static string Wrap(string text, string marker)
    {
        // Markers go inside surrounding whitespace: " bold " becomes " **bold** ". Text that is
        // all whitespace is returned unchanged.
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return text;
        var leading = text.Length - text.TrimStart().Length;
        return text[..leading] + marker + trimmed + marker + text[(leading + trimmed.Length)..];
    }

    private static string CodeBlock(string text, string info)
    {
        // Tildes are used when the info string contains a backtick, so the backtick cannot clash
        // with a backtick fence.
        var fence = Fence(text, info.Contains('`') ? '~' : '`', 3);
        return fence + info + "\n" + text.ReplaceLineEndings("\n") + "\n" + fence;
    }

    private static string CodeInline(string text)
    {
        var fence = Fence(text, '`', 1);
        // A space of padding is added when the code starts or ends with a backtick, or has spaces
        // at both ends, so the text survives the stripping of one space at each end.
        var pad = text.StartsWith('`') || text.EndsWith('`') ||
                  (text.StartsWith(' ') && text.EndsWith(' ') && text.Trim().Length > 0) ? " " : "";
        return fence + pad + text + pad + fence;
    }

    private static string Fence(string text, char marker, int length)
    {
        while (text.Contains(new string(marker, length), StringComparison.Ordinal)) length++;
        return new(marker, length);
    }

    private static string PlainText(TextElement element) => new TextRange(element.ContentStart, element.ContentEnd).Text;

    /// <summary>
    /// Unescaped text used for code blocks and Reference checks; inlines other than runs, spans and
    /// breaks contribute nothing.
    /// </summary>
    private static string InlineText(Inline inline) => inline switch
    {
        Run run => run.Text,
        Span span => string.Concat(span.Inlines.Select(InlineText)),
        LineBreak => "\n",
        _ => ""
    };

    /// <summary>
    /// Line endings are normalized first, then each character in the Syntax set gets a backslash.
    /// </summary>
    private static string Escape(string text) => Syntax().Replace(text.ReplaceLineEndings("\n"), "\\$0");
    [GeneratedRegex(@"[\\`*_\[\]<>~|&]")]private static partial Regex Syntax();
    [GeneratedRegex(@"(?m)^([ \t]*(?:[0-9]{1,9}(?=[.)](?:\s|$)))?)([#=+\-.)])")]private static partial Regex BlockMarker();

    internal sealed record Reference(string Original, string Display);
}
