using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Telranex.Core.Localization;
using Microsoft.Win32;

namespace Telranex.App;

// Copies, exports and emails recordings — the minutes and the transcript
// alike.  Summaries arrive as a FlowDocument, transcripts as stored turns.
internal sealed record SharedContent(FlowDocument Document,
                                     IReadOnlyList<(string Time, string Text)>? Turns = null);

internal static class RecordingShare {
    public static string PlainText(FlowDocument document) =>
        new TextRange(document.ContentStart, document.ContentEnd).Text.TrimEnd();

    /// <summary>
    /// Transcript turns are joined with a blank line between each, as time then text; without turns
    /// the document's plain text is used.
    /// </summary>
    public static string PlainText(SharedContent content) =>
        content.Turns is { } turns
            ? string.Join(Environment.NewLine + Environment.NewLine,
                          turns.Select(turn => $"{turn.Time} {turn.Text}"))
            : PlainText(content.Document);

    public static async Task ExportAsync(Window owner, string title, string kind,
                                         SharedContent content, bool pdf) {
        try {
            await SaveExportAsync(owner, FileStem(title, kind), pdf,
                Localized.T("Export recording", "Esporta registrazione"),
                path => pdf
                    ? WritePdfAsync(path, title, kind, content)
                    : File.WriteAllTextAsync(path, PlainText(content)));
        } catch (Exception exc) when (
            exc is IOException or UnauthorizedAccessException or InvalidOperationException
                or ArgumentException or NotSupportedException)
            // A locked destination or a volume closing mid-dialog is a
            // condition to report, not a crash.
            { Ui.ShowError(owner, Localized.T("Couldn’t export", "Impossibile esportare"), exc.Message); }
    }

    public static Task EmailAsync(Window owner, string title, string kind, SharedContent content) {
        // The subject stays on one line: no line breaks or NULs from the title.
        string subject = (kind + " - " + title).ReplaceLineEndings(" ").Replace('\0', ' ');
        try {
            // A transcript goes over as the conversation it was — speaker
            // and time, exactly as the app prints it — rather than as one
            // long paragraph in the body.
            string body = content.Turns is { } turns
                ? RecordingMail.Transcript(title, turns)
                : RecordingMail.Summary(title, SummaryMarkdown.Render(content.Document));
            string link = RecordingMail.Link(subject, body);
            // A margin under the 32 767-character limit leaves room for the shell's own handling
            // of the link.
            if (link.Length > RecordingMail.MaxLink) {
                // The platform refuses URLs beyond 32 767 characters, and it
                // refuses them silently — the mail app simply stays closed.
                // So the words travel through the clipboard instead, and the
                // message the mail app opens asks for them.
                Clipboard.SetText(body.ReplaceLineEndings("\r\n"));
                link = RecordingMail.Link(subject, RecordingMail.PasteHint(title, kind));
            }
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch (Exception exc) when (exc is System.ComponentModel.Win32Exception or InvalidOperationException or ExternalException)
            { Ui.ShowError(owner, Localized.T("Couldn’t open your email", "Impossibile aprire l’email"), Localized.T("No mail app is set to write emails on this computer. Choose one in Windows Settings, under Default apps.", "Su questo computer nessuna app è impostata per scrivere email. Sceglila nelle Impostazioni di Windows, in App predefinite.")); }
        // The work is synchronous; a completed task keeps the signature in line with ExportAsync.
        return Task.CompletedTask;
    }

    static async Task WritePdfAsync(string path, string title, string kind, SharedContent content) {
        // The previous override cursor is saved and restored in finally, so a failed render never
        // leaves the busy cursor on.
        Cursor busy = Mouse.OverrideCursor; Mouse.OverrideCursor = Cursors.AppStarting;
        try {
            if (content.Turns is { } turns) {
                // Stored turns need no UI thread: build and render off it.
                await Task.Run(() => RecordingPdfExport.Render(RecordingPdfExport.Prepare(title, kind, turns), path, kind));
            } else {
                // Preparation reads the live FlowDocument: build it on the UI
                // thread where it lives, then let the rendering backend
                // rasterize images and write the file off it.
                MigraDocCore.DocumentObjectModel.Document layout =
                    RecordingPdfExport.Prepare(title, kind, content.Document);
                // Only the prepared layout crosses to the worker; the FlowDocument itself is never
                // touched off the UI thread.
                await Task.Run(() => RecordingPdfExport.Render(layout, path, kind));
            }
        } finally { Mouse.OverrideCursor = busy; }
    }

    static async Task<bool> SaveExportAsync(Window owner, string stem, bool pdf, string title,
                                            Func<string, Task> write) {
        string extension = pdf ? ".pdf" : ".txt";
        SaveFileDialog dialog = new() {
            Title = title, FileName = stem + extension, DefaultExt = extension,
            Filter = pdf ? "PDF|*.pdf" : Localized.T("Text file|*.txt", "File di testo|*.txt")
        };
        // A cancelled dialog returns false without writing anything.
        if (dialog.ShowDialog(owner) != true) return false;
        // Build the file to a sibling temporary and move it over the
        // destination only on success: a failure deletes the temporary and
        // leaves the user's file exactly as it was.
        string temporary = Path.Combine(Path.GetDirectoryName(dialog.FileName)!,
            $".telranex-{Guid.NewGuid():N}.tmp");
        try {
            await write(temporary);
            // The move with overwrite runs only after the write finished; any exception skips it
            // and the finally still removes the temporary.
            File.Move(temporary, dialog.FileName, overwrite: true);
        } finally { DeleteTemporaryFile(temporary); }
        return true;
    }

    static string FileStem(string title, string kind) {
        char[] invalid = Path.GetInvalidFileNameChars();
        string raw = new(
            (kind + " - " + title).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // Truncation to 100 characters stops one short when the cut would split a surrogate pair,
        // so no lone high surrogate ends the name.
        if (raw.Length > 100) raw = raw[..(char.IsHighSurrogate(raw[99]) ? 99 : 100)];
        // Trailing spaces and dots are trimmed because Windows drops them from file names.
        return raw.TrimEnd(' ', '.');
    }

    // Disposal never throws over a failure already in flight.
    static void DeleteTemporaryFile(string path) {
        try { File.Delete(path); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
    }
}
