using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Launch;
using Telranex.Core.Operations;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using Telranex.Core.Storage;

namespace Telranex.App;

internal sealed partial class RecordingsView : UserControl, IDisposable
{
    /// <summary>
    /// Shows a card for each voice heard in the meeting's saved transcript: its name box,
    /// its first and longest lines and a short excerpt to listen to. Returns the transcript
    /// to show, with who "me" is when that is known.
    /// </summary>
    private async Task<SavedTranscript?> ShowSpeakersAsync(string directory, string meetingTitle, string markdown, int version,
                                                           bool awaitingTranscript, bool hasAudio)
    {
        string? saved = await MeetingFiles.ReadAsync(Path.Combine(directory, "transcript.json"));
        // The read is awaited, so another transcript may be on screen by now. The markdown goes
        // back without cards so this meeting's voices never land under a different one.
        if (version != transcriptShown)
            return new SavedTranscript(markdown, null); // showing something else by now
        if (saved is null)
        {
            if (!awaitingTranscript)
                ShowSpeakerNote(WaitingForSpeakers);
            return new SavedTranscript(markdown, null);
        }

        string? ownName = SpeakerNamingService.OwnName(runtime.Settings);
        (TranscriptDocument, SpeakerFile.Contents, string)? read = await Task.Run<(TranscriptDocument, SpeakerFile.Contents, string)?>(async () =>
        {
            try
            {
                // Cancellation shows up as a null result, which the caller treats as "no speakers
                // to show" rather than as a failure.
                return ((await runtime.SelectedRepository.LoadMeetingTranscriptAsync(directory))!,
                        (await SpeakerFile.ReadAsync(directory))!, markdown);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        });
        // Checked again because the background load is a second await.
        if (version != transcriptShown)
            return new SavedTranscript(markdown, null);
        if (read is not { } resolved)
        {
            if (!awaitingTranscript)
                ShowSpeakerNote(null);
            return new SavedTranscript(markdown, null);
        }

        (TranscriptDocument document, SpeakerFile.Contents file, string shownMarkdown) = resolved;
        // A name saved for "me" comes before the one from settings. Either is dropped below unless
        // the transcript still has a "me" label and no label passes SpeakerLabels.IsProperName.
        string? ownSpeaker = file.Names.GetValueOrDefault("me") ?? ownName;
        HashSet<string> speakerLabels = document.Segments.Select(segment => segment.Speaker).OfType<string>().ToHashSet();
        if (!speakerLabels.Contains("me") || speakerLabels.Any(SpeakerLabels.IsProperName))
            ownSpeaker = null;
        SavedTranscript saved1 = new(shownMarkdown, ownSpeaker, document, file.Names);
        // While the transcript is awaited, the existing cards and note are left alone.
        if (awaitingTranscript)
            return saved1;

        bool busy = runtime.ProcessingStatusFor(directory)?.IsBusy is true;
        // Holds everything a card is built from, including the raw saved JSON. When nothing
        // changed and cards exist, the rebuild is skipped, so a playing excerpt is not cut off and
        // the boxes are not recreated.
        string signature = string.Join('\n', directory, busy, hasAudio, ownName, Localized.Current, meetingTitle,
                                       string.Join('|', file.Names.Select(pair => $"{pair.Key}={pair.Value}")), saved);
        if (signature == speakersShown && speakers.Children.Count > 0)
            return saved1;

        // Stopped first because the Listen buttons that could stop it are about to be discarded.
        player.StopExcerpt();
        speakers.Children.Clear();
        speakersShown = signature;
        bool unassignedCall = SpeakerLabels.HasUnassignedCallTurns(speakerLabels, file.Names.ContainsKey("them"));
        bool IsUnassignedCall(string speaker) => unassignedCall && speaker == "them";
        // A saved name wins; "me" falls back to the account name, and any other label to itself.
        string SpeakerName(string speaker) => file.Names.GetValueOrDefault(speaker) ?? (speaker == "me" ? ownName ?? speaker : speaker);
        // Filler lines are left out of the quotes. A voice whose every line is filler falls back
        // to all its lines at 92, so lines is never empty and lines[0] at 131 holds.
        ILookup<string, TranscriptSegment> others = TranscriptFillers.Without(document.Segments).Where(segment => segment.Speaker is not null).ToLookup(segment => segment.Speaker!);
        var groups = document.Segments.Where(segment => segment.Speaker is not null).GroupBy(segment => segment.Speaker!).ToArray();
        // False sorts before true and OrderBy is stable, so "me" comes first and the rest keep the
        // order in which they first spoke.
        foreach (var group in groups.OrderBy(group => group.Key != "me")) // you first
        {
            string label = group.Key;
            TranscriptSegment[] lines = others.Contains(label) ? others[label].ToArray() : group.ToArray();
            string? name = file.Names.GetValueOrDefault(label);
            bool isMe = label == "me";
            bool isThem = IsUnassignedCall(label);

            string source = file.Sources.GetValueOrDefault(label) switch
            {
                "manual" => Localized.T(" · by hand", " · a mano"),
                "model" => Localized.T(" · by the model", " · dal modello"),
                "introduction" => Localized.T(" · self-introduction", " · autopresentazione"),
                "account" => Localized.T(" · your account", " · il tuo account"),
                _ => ""
            };
            TextBlock heading = new()
            {
                Text = SpeakerName(label) + Localized.T($" · {lines.Length} turns", $" · {lines.Length} interventi") + source,
                FontSize = 12
            };
            heading.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");

            var field = Ui.Field(isMe ? ownName : isThem ? Localized.T("Who was it?", "Chi era?") : Localized.T("Write a name", "Scrivi un nome"), 210, false);
            Grid nameRow = field.Item1;
            TextBox box = field.Item2;
            box.Text = name ?? "";
            box.IsReadOnly = busy;
            // NaN is Auto, letting the box stretch across its star column next to the choices
            // button.
            box.Width = double.NaN;
            nameRow.ColumnDefinitions.Add(new ColumnDefinition());
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string[] otherLabels = groups.Select(other => other.Key).Where(other => other != label).ToArray();
            Button choose = SpeakerChoices(nameRow, busy);
            Grid.SetColumn(choose, 1);
            nameRow.Children.Add(choose);
            nameRow.Margin = new Thickness(0, 6, 0, 0);

            StackPanel header = new();
            header.Children.Add(heading);
            header.Children.Add(nameRow);

            TranscriptSegment firstLine = lines[0];
            // The sort is stable, so between equally long lines the earliest one is taken.
            TranscriptSegment longest = lines.OrderByDescending(segment => segment.Text.Length).First();
            string spoken = firstLine.Text.Trim();
            string longestText = longest.Text.Trim();
            // Compared after trimming, so a first line that is also the longest is quoted once.
            // The excerpt then comes from the longest line when the two differ.
            bool split = longestText != spoken;
            StackPanel quotes = new() { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            quotes.Children.Add(ListenToVoice(split ? longest : firstLine, hasAudio));
            quotes.Children.Add(Quote(Localized.T("First · ", "Primo intervento · "), spoken));
            if (split)
                quotes.Children.Add(Quote(Localized.T("Longest · ", "Il più lungo · "), longestText));
            Grid.SetColumn(quotes, 1);

            Grid row = new();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(header);
            row.Children.Add(quotes);
            Border card = new()
            {
                Child = row, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 10)
            };
            card.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
            card.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");
            speakers.Children.Add(card);

            // Taken when the card is built; Escape puts this value back and discards the edit.
            string stored = box.Text;
            box.LostKeyboardFocus += async (_, args) => await SaveNameAsync(label, box, args);
            box.KeyDown += async (_, args) =>
            {
                // Clearing focus raises LostKeyboardFocus, which is what saves the name. Enter
                // therefore saves without a save call of its own.
                if (args.Key == Key.Enter) { Keyboard.ClearFocus(); args.Handled = true; }
                else if (args.Key == Key.Escape) { box.Text = stored; Keyboard.ClearFocus(); args.Handled = true; }
            };

            // The other choices: this voice is somebody else the meeting heard.
            ContextMenu menu = (ContextMenu)choose.ContextMenu!;
            if (otherLabels.Length > 0)
            {
                menu.Items.Add(new MenuItem { Header = isThem ? Localized.T("These lines are of…", "Queste frasi sono di…") : Localized.T("This is actually…", "In realtà è…"), IsEnabled = false });
                foreach (string other in otherLabels)
                {
                    // WPF reads a single underscore in a menu header as an access-key marker.
                    // Doubling it shows names like "a_b" as written.
                    var item = new MenuItem { Header = SpeakerName(other).Replace("_", "__"), Icon = Ui.MenuIcon("\uE77B"), Tag = other };
                    item.Click += async (_, args) => await MergeSpeakerAsync(label, other);
                    menu.Items.Add(item);
                }
            }

            // Unassigned call turns have no "Remove speaker"; they can only be given to another
            // voice.
            if (!isThem)
            {
                if (menu.Items.Count > 0)
                    menu.Items.Add(new Separator());
                MenuItem forget = new()
                {
                    Header = Localized.T("Remove speaker", "Elimina partecipante"), Icon = Ui.MenuIcon("\uE74D"), Tag = "unknown",
                    ToolTip = Localized.T("The lines stay in the transcript, as an unknown speaker's.", "Le frasi restano nella trascrizione, attribuite a uno sconosciuto.")
                };
                forget.SetResourceReference(FrameworkElement.StyleProperty, "DestructiveMenuItem");
                forget.Click += async (_, args) => await RemoveSpeakerAsync(label);
                menu.Items.Add(forget);
            }
            // With no other voice and nothing removable, the menu would be empty, so the button is
            // hidden.
            choose.Visibility = menu.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        return saved1;
    }

    private static Button SpeakerChoices(Grid field, bool busy)
    {
        string tooltip = Localized.T("Choose who this is", "Scegli chi è");
        // Placed under the whole name row rather than the small button. MinWidth matches the
        // field's 210.
        ContextMenu menu = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, PlacementTarget = field, MinWidth = 210 };
        Button choose = Ui.Styled("", "RecorderToggleButton",
                                  () => menu.IsOpen = true);
        choose.Content = Ui.Brush(ControlIcon("\uE70D"), TextBlock.ForegroundProperty, "TelranexMuted");
        choose.Width = 30;
        choose.Height = choose.MinHeight = 26;
        choose.MinWidth = 0;
        choose.Padding = new Thickness(0);
        choose.Margin = new Thickness(4, 0, 0, 0);
        choose.HorizontalAlignment = HorizontalAlignment.Right;
        choose.VerticalAlignment = VerticalAlignment.Center;
        choose.Background = System.Windows.Media.Brushes.Transparent;
        choose.IsEnabled = !busy;
        choose.ToolTip = tooltip;
        AutomationProperties.SetName(choose, tooltip);
        choose.ContextMenu = menu;
        return choose;
    }

    private Button ListenToVoice(TranscriptSegment excerpt, bool hasAudio)
    {
        // The end bound keeps TimeSpan.FromMilliseconds at 269 within range, and EndMs > StartMs
        // keeps the delay positive.
        bool validRange = excerpt.StartMs >= 0
                       && excerpt.EndMs > excerpt.StartMs
                       && excerpt.EndMs <= (long)TimeSpan.MaxValue.TotalMilliseconds;
        Button button = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 0,
            MinHeight = 32,
            Padding = new Thickness(10, 0, 12, 0),
            Margin = new Thickness(0, 0, 0, 5),
            IsEnabled = hasAudio && validRange
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "QuietButton");
        button.SetResourceReference(Control.ForegroundProperty, "TelranexBrand");
        // Disabled buttons show no tooltip by default, and the tooltip is what explains why there
        // is nothing to hear.
        ToolTipService.SetShowOnDisabled(button, true);
        bool listening = false;
        void Show(bool showing)
        {
            listening = showing;
            button.Content = Ui.Brush(new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = {
                    new TextBlock { Text = showing ? "" : "", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = showing ? Localized.T(" Listening", " Mi sto ascoltando") : Localized.T(" Listen", " Ascolta"), VerticalAlignment = VerticalAlignment.Center }
                }
            }, TextBlock.ForegroundProperty, "TelranexBrand");
            button.ToolTip = validRange ? Localized.T("Three seconds of the voice.", "Tre secondi della voce.")
                                        : Localized.T("No usable three-second excerpt was saved for this voice.",
                                                      "Per questa voce non è stato salvato un intervallo di tre secondi utilizzabile.");
        }
        Show(false);
        button.Click += async (_, _) =>
        {
            // A second click while listening stops playback instead of starting it again.
            if (listening)
            {
                player.StopExcerpt();
                Show(false);
                return;
            }
            string? message = await player.PlayExcerptAsync(excerpt.StartMs, excerpt.EndMs);
            if (message is not null)
            {
                MessageBox.Show(message, Localized.T("Telranex", "Telranex"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Show(true);
            // Every play raises the counter. A timer left over from an earlier excerpt finds a
            // newer number and leaves the newer excerpt playing.
            int announced = ++excerptsListened;
            // Waits for the excerpt's length plus 1.1 s: a 3000 ms excerpt is stopped after 4.1 s
            // unless it was stopped by hand first.
            _ = Task.Delay(TimeSpan.FromMilliseconds(excerpt.EndMs - excerpt.StartMs) + TimeSpan.FromSeconds(1.1)).ContinueWith(_ =>
                Dispatcher.Invoke(() => { if (listening && excerptsListened == announced) { player.StopExcerpt(); Show(false); } }),
                TaskScheduler.FromCurrentSynchronizationContext());
        };
        return button;
    }

    private static TextBlock Quote(string lead, string text)
    {
        TextBlock quote = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        Run leadRun = new(lead); leadRun.SetResourceReference(TextElement.ForegroundProperty, "TelranexFaint");
        Run body = new($"“{text}”"); body.SetResourceReference(TextElement.ForegroundProperty, "TelranexInk");
        quote.Inlines.Add(leadRun);
        quote.Inlines.Add(body);
        return quote;
    }

    /// <summary>
    /// Matches a turn heading at the start of a line, such as "**[12:34] Name:** " or
    /// "**[1:02:03]** ". The hour part and the name are optional.
    /// </summary>
    private static readonly Regex SavedTurnHeading = new(@"^\*\*\[[0-9]+:[0-9]{2}(?::[0-9]{2})?\](?: [^\r\n]*?:)?\*\* ", RegexOptions.Multiline);

    private void OnSettingsSaved(object? sender, EventArgs e) => RefreshTranscriptionProgress();

    private void OnTimelineChanged(object? sender, EventArgs e)
    {
        // Any queued delayed reload is dropped because the work is done now. A hidden view only
        // refreshes its notices.
        reloadSoon.Stop();
        if (IsVisible) ReloadAsync(); else _ = RefreshNoticesAsync();
    }

    /// <summary>Jumps the player to this moment.</summary>
    private void OnTranscriptBookmarkRequested(TranscriptBookmark bookmark)
    {
        SeekTranscript(TimeSpan.FromMilliseconds(bookmark.PositionMs), bookmark);
    }

    private void OnTimelineSearchHitRequested(TimelineSearchHit hit)
    {
        SeekTranscript(TimeSpan.FromMilliseconds(hit.Time), matchIndex: hit.MatchIndex);
    }

    private void OnTimelineTimeRequested(long time)
    {
        SeekTranscript(TimeSpan.FromMilliseconds(time));
    }

    private void OnTimelineMomentRequested(TimeSpan moment)
    {
        SeekTranscript(moment);
    }

    /// <summary>TextChanged handler: while the summary is being edited, the tab is shown again (see ShowTab).</summary>
    private void OnEditorTextChanged(object? sender, TextChangedEventArgs args)
    {
        if (editing == Editing.Summary)
            ShowTab();
    }

    /// <summary>
    /// The player moved: the turns follow it. A seek that didn't come from the transcript also
    /// notes whether the transcript was hidden (<see cref="seekWhileTranscriptHidden"/>) and,
    /// when the transcript is shown, queues the moment to be revealed there.
    /// </summary>
    private void OnPositionChanged(TimeSpan moment, bool seek)
    {
        // Seeks made while navigating from the transcript are already in place there, so only
        // other seeks are noted and revealed.
        if (seek && !navigatingTranscript)
        {
            // True only when neither the turns nor the transcript could show the new moment.
            seekWhileTranscriptHidden = !turns.IsVisible && !transcript.IsVisible;
            if (transcript.IsVisible)
                transcript.QueueTimestampReveal(moment);
        }

        // The turns follow playback only when the move didn't come from the transcript, and they
        // jump only on such a seek.
        turns.ShowPosition(moment, !navigatingTranscript && player.IsPlaying, !navigatingTranscript && seek);
    }

    private sealed partial record SavedTranscript(string Markdown, string? OwnSpeaker, TranscriptDocument? Document = null,
                                                  IReadOnlyDictionary<string, string>? Names = null);
}
