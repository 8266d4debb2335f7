using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telranex.Core.Localization;
using Telranex.Core.Processing;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using DataObjectPastingEventArgs = System.Windows.DataObjectPastingEventArgs;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable {

    /// <summary>How many matches the transcript search found, and which one is current (-1 for none).</summary>
    private sealed class SearchHits {
        public int Count { get; set; }
        public int Index { get; set; } = -1;
    }

    /// <summary>A title being edited in place on its row.</summary>
    private sealed record TitleEdit(Row Row, Grid Host, TextBlock Label, TextBox Input);

    /// <summary>Pasting into the transcript keeps plain text only.</summary>
    private static class PasteFilter {
        internal static void PlainTextOnly(object sender, DataObjectPastingEventArgs args) {
            // Only Unicode text is pasted. Any paste without it, such as only an image or only a
            // file list, is cancelled entirely rather than inserted in another format.
            if (args.DataObject.GetDataPresent(DataFormats.UnicodeText)) {
                args.FormatToApply = DataFormats.UnicodeText;
                return;
            }
            args.CancelCommand();
        }
    }

    /// <summary>A row's context menu, built the first time it opens and re-enabled for the row's current state each time.</summary>
    private sealed class RowMenu {
        public MenuItem? rename;
        public MenuItem? retranscribe;
        public MenuItem? regenerate;
        public MenuItem? move;
        public RecordingsView view = null!;
        public Row row = null!;
        public Grid host = null!;
        public TextBlock label = null!;
        public ContextMenu menu = null!;

        internal void OnOpened(object sender, RoutedEventArgs args) {
            // The items are created on the first open only. Later opens reuse them and just
            // recompute their enabled state and tooltips.
            if (rename == null || retranscribe == null || regenerate == null || move == null) {
                rename = new MenuItem {
                    Header = Localized.T("Rename", "Rinomina"),
                    Icon = Ui.MenuIcon("\uE70F"),
                };
                retranscribe = new MenuItem {
                    Header = Localized.T("Transcribe again", "Ritrascrivi"),
                    Icon = Ui.LineIcon("M3,10 V14 M7.5,6 V18 M12,2 V22 M16.5,5 V19 M21,9 V15", null, 17),
                };
                ToolTipService.SetShowOnDisabled(retranscribe, true);
                regenerate = new MenuItem {
                    Header = MeetingNotices.RegenerateSummaryLabel,
                    Icon = Ui.LineIcon("M10,21 H5 Q3,21 3,19 V4 Q3,2 5,2 H13 L18,7 V10 M12,2 V8 H18 M21,16 A5,5 0 0 0 12,15 M21,12.5 V16 H17.5 M12,18 A5,5 0 0 0 21,19 M12,21.5 V18 H15.5", null, 17),
                };
                ToolTipService.SetShowOnDisabled(regenerate, true);
                move = new MenuItem {
                    Header = Localized.T("Move to the Recycle Bin", "Sposta nel Cestino"),
                    Icon = Ui.MenuIcon("\uE74D"),
                };
                move.SetResourceReference(FrameworkElement.StyleProperty, "DestructiveMenuItem");
                rename.Click += OnRename;
                retranscribe.Click += OnRetranscribe;
                regenerate.Click += OnRegenerate;
                move.Click += OnMove;
                // Whatever the menu held before its first open is replaced by the real entries.
                menu.Items.Clear();
                menu.Items.Add(rename);
                menu.Items.Add(retranscribe);
                menu.Items.Add(regenerate);
                menu.Items.Add(new Separator());
                menu.Items.Add(move);
            }
            // A recording already being moved to the Recycle Bin can no longer be renamed or
            // recycled. Every other action is gated on this too, through move.IsEnabled.
            rename.IsEnabled = !view.recycling.Contains(row.Item.Directory);
            move.IsEnabled = rename.IsEnabled;
            // The runtime's live status takes precedence over the status captured when the row was
            // built.
            ProcessingStatus? status = view.runtime.ProcessingStatusFor(row.Item.Directory) ?? row.Status;
            bool idle = status == null || !status.IsBusy;
            string modelsMissing = Localized.T("The AI models need to be downloaded first.", "Prima vanno scaricati i modelli AI.");
            // Transcribing again needs audio, an idle session and a recording that is not being
            // recycled.
            retranscribe.IsEnabled = move.IsEnabled && row.Item.HasAudio && idle;
            // This tooltip depends only on the model, not on the enabled state. ShowOnDisabled
            // makes it visible even when the item is greyed out.
            retranscribe.ToolTip = view.runtime.IsLocalModelReady("parakeet") ? null : modelsMissing;
            regenerate.IsEnabled = move.IsEnabled && idle && MeetingNotices.CanRegenerateSummary(row.Item, view.runtime);
            // If summaries are switched off, that reason is shown ahead of a missing model.
            regenerate.ToolTip = !view.runtime.Settings.Summary.Enabled
                ? Localized.T("Enable summaries in Settings first.", "Attiva prima i riassunti nelle impostazioni.")
                : view.runtime.SummaryModelReady ? null : modelsMissing;
        }

        internal void OnRename(object sender, RoutedEventArgs args) {
            view.EditTitle(row, host, label);
        }

        internal async void OnRetranscribe(object sender, RoutedEventArgs args) {
            // A click while the transcription model is missing asks for the models instead of
            // starting a transcription.
            if (!view.runtime.IsLocalModelReady("parakeet")) {
                view.ModelsRequested?.Invoke(view, EventArgs.Empty);
                return;
            }
            await view.RetranscribeAsync(row);
        }

        internal void OnRegenerate(object sender, RoutedEventArgs args) {
            // As with transcribing, a missing summary model redirects to the models request.
            if (!view.runtime.SummaryModelReady) {
                view.ModelsRequested?.Invoke(view, EventArgs.Empty);
                return;
            }
            view.RegenerateSummary(row.Item.Directory);
        }

        internal async void OnMove(object sender, RoutedEventArgs args) {
            await view.DeleteAsync(row);
        }
    }

    /// <summary>The state the speaker column of an open transcript works on: its saved document, its speaker file and how labels read.</summary>
    private sealed class SpeakerPane {
        public string saved = null!;
        public string directory = null!;
        public string markdown = null!;
        public string ownName = null!;
        public SpeakerFile.Contents @file = null!;
        public string ownSpeaker = null!;
        public bool unassignedCall;
        public RecordingsView view = null!;
        public string meetingTitle = null!;

        /// <summary>
        /// Returns null for malformed JSON, a document without segments, or a speaker file that
        /// cannot be read. ConfigureAwait(false) is acceptable because nothing after the await
        /// touches UI elements.
        /// </summary>
        internal async Task<(TranscriptDocument, SpeakerFile.Contents, string)?> ParseAsync() {
            TranscriptDocument? parsed;
            try {
                parsed = JsonSerializer.Deserialize<TranscriptDocument>(saved);
            } catch (JsonException) {
                return null;
            }
            if (parsed?.Segments == null) {
                return null;
            }
            SpeakerFile.Contents contents;
            try {
                contents = await SpeakerFile.ReadAsync(directory, CancellationToken.None).ConfigureAwait(false);
            } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException) {
                return null;
            }
            return (parsed, contents, TranscriptWriter.LocalizeSpeakerLabels(markdown, parsed, contents.Names, ownName));
        }

        internal bool IsOwnSpeaker(string label) {
            // The "me" label is never counted as the own speaker. Only other labels whose shown
            // name equals ownSpeaker are.
            if (label == "me") {
                return false;
            }
            string shown = @file.Names.GetValueOrDefault(label) ?? SpeakerLabels.Display(label, null, false);
            return shown == ownSpeaker;
        }

        internal string Describe(KeyValuePair<string, string> pair) {
            // Reads as label=name=source. The source is empty when the speaker file has none for
            // the label.
            return $"{pair.Key}={pair.Value}={@file.Sources.GetValueOrDefault(pair.Key)}";
        }

        internal bool IsUnassigned(string label) {
            // "unknown" is always unassigned. "them" is unassigned only in an unassigned call.
            return label == "unknown" || unassignedCall && label == "them";
        }

        internal string NameOf(string label) {
            string? name = @file.Names.GetValueOrDefault(label);
            if (name != null) {
                return name;
            }
            // A stored name always wins. Only without one does "me" fall back to the user's own
            // name.
            return label == "me" ? ownName : SpeakerLabels.Display(label, null, unassignedCall);
        }

        internal string HeadingOf(string label) {
            // The Length check is needed because All is true for an empty string. Only a
            // non-empty, all-uppercase ASCII label without a stored name reads as "Speaker A".
            if (label.Length > 0 && label.All(char.IsAsciiLetterUpper) && !@file.Names.ContainsKey(label)) {
                return Localized.T("Speaker " + label, "Persona " + label);
            }
            return NameOf(label);
        }

        internal bool IsUnassignedGroup(IGrouping<string, TranscriptSegment> group) {
            return IsUnassigned(group.Key);
        }

        /// <summary>Runs a speaker change unless the session is busy, reporting a failed save, then refreshes the undo state.</summary>
        internal async Task ChangeAsync(Func<Task> change) {
            // While the session is busy the change is dropped, not queued.
            if (view.runtime.ProcessingStatusFor(directory)?.IsBusy ?? false) {
                return;
            }
            Task saving = SaveAsync();
            // The pending save is stored on the view before it is awaited, so it can be seen while
            // it runs.
            view.speakerChange = saving;
            await saving;
            // Runs after failed saves too, because the listed exceptions are caught and reported.
            // Any other exception propagates and skips this.
            view.RefreshUndo();

            async Task SaveAsync() {
                try {
                    await change();
                } catch (Exception exception) when (exception is IOException || exception is JsonException || exception is UnauthorizedAccessException || exception is InvalidOperationException) {
                    Ui.ShowError(Window.GetWindow(view), Localized.T("Couldn’t save the speaker", "Impossibile salvare il partecipante"), exception.Message);
                }
            }
        }
    }

    /// <summary>The name box of one speaker: a typed name that matches another speaker merges into that one, otherwise it names this one.</summary>
    private sealed class SpeakerEditor {
        public string label = null!;
        public string stored = null!;
        public TextBox box = null!;
        public string[] others = null!;
        public SpeakerPane pane = null!;

        internal bool IsOtherTarget(string other) {
            return other != label && !pane.IsUnassigned(other);
        }

        internal Task MoveToAsync(string to) {
            // Recording the current text means a following Enter or lost focus with the same text
            // does not rename again.
            stored = box.Text.Trim();
            return pane.ChangeAsync(() => pane.view.runtime.MoveSpeakerAsync(pane.directory, label, to, default, pane.meetingTitle));
        }

        internal async Task CommitAsync() {
            string written = box.Text.Trim();
            // Enter followed by losing focus would otherwise save the same name twice. stored is
            // updated before any await for the same reason.
            if (written == stored) {
                return;
            }
            stored = written;
            // An empty name never merges; it is saved as an empty name. Matching ignores case in
            // the current culture, and the first matching speaker wins.
            string? target = written.Length == 0
                ? null
                : others.FirstOrDefault(other => string.Equals(pane.NameOf(other), written, StringComparison.CurrentCultureIgnoreCase));
            if (target != null) {
                await MoveToAsync(target);
            } else {
                await pane.ChangeAsync(() => pane.view.runtime.SetSpeakerNameAsync(pane.directory, label, written, default, pane.meetingTitle));
            }
        }

        internal async void OnLostFocus(object sender, KeyboardFocusChangedEventArgs args) {
            await CommitAsync();
        }

        internal async void OnKeyDown(object sender, KeyEventArgs args) {
            if (args.Key == Key.Return) {
                await CommitAsync();
            }
        }

        internal async void OnUnassign(object sender, RoutedEventArgs args) {
            // Unassigning merges the speaker into the "unknown" group.
            await MoveToAsync("unknown");
        }
    }

    /// <summary>A menu entry that merges the edited speaker into another one.</summary>
    private sealed class MoveTarget {
        public string other = null!;
        public SpeakerEditor editor = null!;

        internal async void OnClick(object sender, RoutedEventArgs args) {
            await editor.MoveToAsync(other);
        }
    }

    /// <summary>The button that plays a short excerpt of a speaker's audio, or stops it while it plays.</summary>
    private sealed partial class ExcerptPlayback {
        public Button button = null!;
        public bool listening;
        public RecordingsView view = null!;
        public TranscriptSegment excerpt = null!;
        public bool hasAudio;
        public bool validRange;

        internal void OnClick(object sender, RoutedEventArgs args) {
            if (!button.IsEnabled) {
                return;
            }
            // A second click while the excerpt plays stops it instead of restarting it.
            if (listening) {
                view.player.StopExcerpt();
                return;
            }
            // The listening state is set before playback starts. OnEnded clears it when the
            // excerpt ends.
            SetListening(true);
            view.player.PlayExcerpt(TimeSpan.FromMilliseconds(excerpt.StartMs), TimeSpan.FromMilliseconds(excerpt.EndMs), OnEnded);
        }

        internal void OnEnded() {
            SetListening(false);
        }
    }
}
