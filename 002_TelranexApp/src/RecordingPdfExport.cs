/*
 * Builds a PDF of a recording in two steps: a Prepare overload lays out either a WPF flow document
 * or a list of heading-and-text turns as a MigraDoc document, and Render turns that layout into
 * pages, stamps a header and footer on each and saves the file. Both overloads begin with Start,
 * which sets the shared styles, the A4 page margins and the large title paragraph. Flow-document
 * blocks and inlines are mapped recursively onto paragraphs, formatted text and links. Every piece
 * of text passes through AddText, which cuts overlong words so the renderer can wrap them.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using Color = MigraDocCore.DocumentObjectModel.Color;
using Font = MigraDocCore.DocumentObjectModel.Font;
using Paragraph = MigraDocCore.DocumentObjectModel.Paragraph;
using WpfDocument = System.Windows.Documents.FlowDocument;
using Span = System.Windows.Documents.Span;
using List = System.Windows.Documents.List;
using WpfSection = System.Windows.Documents.Section;
using Table = System.Windows.Documents.Table;
using WpfFontStyles = System.Windows.FontStyles;
using WpfParagraph = System.Windows.Documents.Paragraph;
using Underline = MigraDocCore.DocumentObjectModel.Underline;

namespace Telranex.App;

/// <summary>Writes a recording as a PDF with selectable text, URI links, and page branding.</summary>
internal static class RecordingPdfExport
{
    /// <summary>
    /// ContentWidth is the A4 width of 595.28 points less the two 52-point margins.
    /// </summary>
    private const double Margin = 52, ContentWidth = 491.28, BodySize = 11;
    private const string FontName = "Segoe UI";
    private static readonly Color Ink = new Color(19, 29, 52);
    private static readonly XColor Accent = XColor.FromArgb(43, 47, 224), Muted = XColor.FromArgb(89, 101, 125), Rule = XColor.FromArgb(224, 229, 239);

    internal static Document Prepare(string title, string kind, WpfDocument document)
    {
        Document pdf = Start(title, kind, out Section section);
        AppendBlocks(section.Elements, document.Blocks, 0);
        return pdf;
    }

    /// <summary>
    /// Each turn becomes one unindented paragraph: the heading in bold, a space, then the text. The
    /// word limit is therefore computed once, for body size at no indent.
    /// </summary>
    internal static Document Prepare(string title, string kind, IEnumerable<(string Heading, string Text)> turns)
    {
        Document pdf = Start(title, kind, out Section section);
        int wordLimit = WordLimit(0, BodySize);
        foreach ((string heading, string text) in turns)
        {
            Paragraph role = section.AddParagraph();
            role.Format.LeftIndent = Unit.FromPoint(0);
            FormattedText label = role.AddFormattedText(); label.Bold = true;
            AddText(label.Elements, heading, wordLimit);
            AddText(role.Elements, " " + text, wordLimit);
        }
        return pdf;
    }

    internal static void Render(Document layout, string path, string kind)
    {
        // The true argument asks the renderer for Unicode text. Rendering must come before
        // AddBranding, which draws on the finished pages and uses their count for the footer.
        var renderer = new PdfDocumentRenderer(true) { Document = layout }; renderer.RenderDocument();
        using PdfSharpCore.Pdf.PdfDocument pdf = renderer.PdfDocument;
        AddBranding(pdf, kind);
        pdf.Save(path);
    }

    private static Document Start(string title, string kind, out Section section)
    {
        var document = new Document { Info = { Title = title, Subject = kind } };
        MigraDocCore.DocumentObjectModel.Style normal = document.Styles["Normal"];
        normal.Font.Name = FontName; normal.Font.Size = Unit.FromPoint(BodySize); normal.Font.Color = Ink;
        normal.ParagraphFormat.SpaceAfter = Unit.FromPoint(7);
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.AtLeast;
        normal.ParagraphFormat.LineSpacing = Unit.FromPoint(15); normal.ParagraphFormat.WidowControl = true;
        Font link = document.Styles["Hyperlink"].Font; link.Color = new Color(43, 47, 224); link.Underline = Underline.Single;
        section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(Margin);
        // These margins leave room for the header band, drawn 35 to 67 points from the top, and
        // the footer, drawn 53 points above the bottom edge, that AddBranding adds later.
        section.PageSetup.TopMargin = Unit.FromPoint(90); section.PageSetup.BottomMargin = Unit.FromPoint(71);
        Paragraph heading = section.AddParagraph();
        heading.Format.Font.Size = Unit.FromPoint(26); heading.Format.Font.Bold = true;
        heading.Format.SpaceAfter = Unit.FromPoint(21); heading.Format.KeepWithNext = true;
        // At 26 points the limit is 491.28 / 32.5 = 15.1, so title words longer than 15 characters
        // are cut.
        AddText(heading.Elements, title, WordLimit(0, 26));
        return document;
    }

    private static void AppendBlocks(DocumentElements target, System.Windows.Documents.BlockCollection blocks, double indent, string? marker = null)
    {
        foreach (System.Windows.Documents.Block block in blocks)
        {
            switch (block)
            {
                case WpfParagraph paragraph:
                {
                    Paragraph output = target.AddParagraph();
                    double size = BodySize;
                    output.Format.LeftIndent = Unit.FromPoint(indent);
                    // The marker hangs 16 points left of the text, so wrapped lines align under
                    // the first word. The non-breaking space keeps the marker on the same line as
                    // that word.
                    if (marker is not null) { output.Format.FirstLineIndent = Unit.FromPoint(-16); output.AddText(marker + "\u00A0"); }
                    // A large, heavy paragraph is taken for a heading. WPF sizes are in 1/96 inch
                    // and points are 1/72 inch, so multiplying by 0.75 converts them: 24 becomes
                    // 18, and 28 would give 21 but is capped at 19.
                    if (paragraph.FontSize > 14 && paragraph.FontWeight.ToOpenTypeWeight() >= 600)
                    {
                        size = Math.Min(19, paragraph.FontSize * .75);
                        output.Format.Font.Size = Unit.FromPoint(size); output.Format.Font.Bold = true;
                        output.Format.SpaceBefore = Unit.FromPoint(9); output.Format.KeepWithNext = true;
                    }
                    if (paragraph.BorderThickness.Bottom > 0)
                    {
                        output.Format.Borders.Bottom.Color = new Color(224, 229, 239);
                        output.Format.Borders.Bottom.Width = Unit.FromPoint(.75);
                    }
                    // Block kinds not matched by this switch add nothing to the output.
                    AppendInlines(output.Elements, paragraph.Inlines, WordLimit(indent, size)); break;
                }
                case List list:
                {
                    // The count starts at StartIndex and advances for every item. A Decimal list
                    // shows "3.", None shows no marker, and every other marker style shows a
                    // bullet.
                    int number = list.StartIndex;
                    foreach (System.Windows.Documents.ListItem item in list.ListItems)
                    {
                        string? itemMarker = list.MarkerStyle switch { System.Windows.TextMarkerStyle.Decimal => number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".", System.Windows.TextMarkerStyle.None => null, _ => "•" };
                        // Each nesting level adds 19 points of indent, capped at 160. At 160 the
                        // body word limit is still (491.28 − 160) / 13.75 = 24.
                        AppendBlocks(target, item.Blocks, Math.Min(160, indent + 19), itemMarker); number++;
                    }
                    break;
                }
                case WpfSection inner:
                    // A section passes its pending marker on, so a list item whose first block is
                    // a section still gets its marker.
                    AppendBlocks(target, inner.Blocks, Math.Min(160, indent + 12), marker); break;
                case Table table:
                    foreach (System.Windows.Documents.TableRowGroup group in table.RowGroups)
                        foreach (System.Windows.Documents.TableRow row in group.Rows)
                        {
                            // Each row is flattened into one paragraph, with cells separated by a
                            // bar. Only paragraph blocks inside a cell are kept.
                            Paragraph output = target.AddParagraph(); output.Format.LeftIndent = Unit.FromPoint(indent);
                            for (int i = 0; i < row.Cells.Count; i++)
                            {
                                if (i > 0) output.AddText("  |  ");
                                foreach (WpfParagraph cell in row.Cells[i].Blocks.OfType<WpfParagraph>())
                                    AppendInlines(output.Elements, cell.Inlines, WordLimit(indent, BodySize));
                            }
                        }
                    break;
            }
            // The marker is cleared after the first block, so later blocks of the same list item
            // carry none.
            marker = null;
        }
    }

    private static void AppendInlines(ParagraphElements target, System.Windows.Documents.InlineCollection inlines, int wordLimit)
    {
        foreach (System.Windows.Documents.Inline inline in inlines)
            switch (inline)
            {
                case System.Windows.Documents.Run run:
                {
                    bool bold = run.FontWeight.ToOpenTypeWeight() >= 600, italic = run.FontStyle != WpfFontStyles.Normal;
                    // Code is recognised by a font family naming Consolas and is set in that font
                    // at 10 points.
                    bool code = run.FontFamily.Source.Contains("Consolas", StringComparison.OrdinalIgnoreCase);
                    ParagraphElements output = target;
                    if (bold || italic || code)
                    {
                        FormattedText text = target.AddFormattedText(); text.Bold = bold; text.Italic = italic;
                        if (code) { text.Font.Name = "Consolas"; text.Font.Size = Unit.FromPoint(10); }
                        output = text.Elements;
                    }
                    AddText(output, run.Text, wordLimit); break;
                }
                case System.Windows.Documents.LineBreak: target.AddLineBreak(); break;
                // Hyperlink derives from Span, so this case has to come before the Span case.
                // Links with relative URIs, or with schemes other than these three, fall through
                // to Span and keep their text without the link.
                case System.Windows.Documents.Hyperlink link when link.NavigateUri?.IsAbsoluteUri == true && link.NavigateUri.Scheme is "https" or "http" or "mailto":
                    AppendInlines(target.AddHyperlink(link.NavigateUri.AbsoluteUri, HyperlinkType.Url).Elements,
                        link.Inlines, wordLimit); break;
                case Span span: AppendInlines(target, span.Inlines, wordLimit); break;
            }
    }

    /// <summary>
    /// This is a conservative count of characters per line, taking each character as 1.25 times the
    /// font size wide. Body text at no indent gives 491.28 / 13.75 = 35.7, which truncates to 35.
    /// </summary>
    private static int WordLimit(double indent, double fontSize) =>
        (int)((ContentWidth - indent) / (fontSize * 1.25));

    /// <summary>
    /// Each whitespace-separated word longer than the limit is cut into pieces of wordLimit text
    /// elements, and each piece is added as a separate text item so the renderer can break between
    /// them. StringInfo counts text elements, so surrogate pairs and combining marks are never
    /// split. Example: with a limit of 35, an 80-character word at index 10 gives items
    /// text[0..45], then text[45..80], then the remainder.
    /// </summary>
    private static void AddText(ParagraphElements target, string text, int wordLimit)
    {
        int last = 0;
        foreach (var match in System.Text.RegularExpressions.Regex.EnumerateMatches(text.AsSpan(), @"\S+"))
        {
            if (match.Length <= wordLimit) continue;
            int end = match.Index + match.Length, start = match.Index, count = 0;
            while (start < end)
            {
                if (count == wordLimit) { target.AddText(text[last..start].ReplaceLineEndings("\n")); last = start; count = 0; }
                start += System.Globalization.StringInfo.GetNextTextElementLength(text.AsSpan(start, end - start));
                count++;
            }
        }
        // Whatever follows the last cut, or the whole text if nothing was cut, is added in one
        // piece.
        if (last < text.Length) target.AddText(text[last..].ReplaceLineEndings("\n"));
    }

    private static void AddBranding(PdfSharpCore.Pdf.PdfDocument pdf, string kind)
    {
        using Stream icon = System.Windows.Application.GetResourceStream(new Uri(
            "/Telranex;component/Assets/Telranex.ico", UriKind.Relative)).Stream;
        var decoder = BitmapDecoder.Create(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var encoder = new PngBitmapEncoder();
        // The widest icon frame is re-encoded as PNG in memory. The stream stays open, because
        // XImage reads it through the factory below.
        encoder.Frames.Add(decoder.Frames.MaxBy(frame => frame.PixelWidth)!);
        using var png = new MemoryStream();
        encoder.Save(png); png.Position = 0;
        using XImage image = XImage.FromStream(() => png);
        var headline = new XFont(FontName, 12, XFontStyle.Bold);
        var kindFont = new XFont(FontName, 10, XFontStyle.Bold);
        var muted = new XFont(FontName, 9);
        XSolidBrush ink = new XSolidBrush(XColor.FromArgb(19, 29, 52)), accent = new XSolidBrush(Accent), dim = new XSolidBrush(Muted);
        var rule = new XPen(Rule, .75);
        // The same header and footer are drawn over every page, inside the margin bands left free
        // by Start.
        for (int n = 0; n < pdf.PageCount; n++)
        {
            PdfSharpCore.Pdf.PdfPage page = pdf.Pages[n];
            using XGraphics canvas = XGraphics.FromPdfPage(page);
            double width = page.Width.Point - Margin * 2;
            canvas.DrawImage(image, Margin, 35, 22, 22);
            // The name starts at 82, which is 8 points past the 22-point icon placed at the
            // 52-point margin. The kind is right-aligned in the same band.
            canvas.DrawString("Telranex", headline, ink, new XRect(82, 35, width - 30, 22), XStringFormats.CenterLeft);
            canvas.DrawString(kind, kindFont, accent, new XRect(Margin, 35, width, 22), XStringFormats.CenterRight);
            canvas.DrawLine(rule, Margin, 67, Margin + width, 67);
            // On A4 the footer rule sits at 841.89 − 53 ≈ 789 points, and the footer text is drawn
            // 7 points below it.
            double bottom = page.Height.Point - 53;
            canvas.DrawLine(rule, Margin, bottom, Margin + width, bottom);
            var footer = new XRect(Margin, bottom + 7, width, 16);
            canvas.DrawString("Created with Telranex", muted, dim, footer, XStringFormats.CenterLeft);
            // Formatting is invariant, so the page numbers read the same, for example "2 / 5",
            // under any culture.
            canvas.DrawString(FormattableString.Invariant($"{n + 1} / {pdf.PageCount}"), muted, dim, footer, XStringFormats.CenterRight);
        }
    }
}
