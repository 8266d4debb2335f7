/*
 * A WPF bar plays one audio file through an AudioPlayback, and also marks the timeline with
 * chapters, bookmarks and search matches. Load only records the path and length. The first play
 * request (Toggle, PlayFrom or PlayExcerpt) opens the playback on a worker thread through
 * OpenAsync, which shares one pending task and numbers each attempt with the opens counter so that
 * superseded results are thrown away. While audio plays, a 100 ms timer reads the position, and
 * ShowState pushes it to the slider and labels before PositionChanged reports it. The settingBar
 * and dragging flags keep the code's own slider updates apart from user seeks and scrubs. A canvas
 * laid over the slider holds marker buttons, grouped by pixel distance, that show a passage
 * preview popup on hover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using Telranex.Core.Processing;
using Telranex.Core.Sessions;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Telranex.App;

/// <summary>
/// A player for a session's audio track: play/pause, ten-second skips, volume, a position slider you
/// can drag, and the elapsed time beside the total, with chapters, bookmarks and search matches on
/// the timeline.
/// </summary>
internal sealed class AudioPlayerBar : Border, IDisposable
{
	private readonly Button play, back, forward, volumeButton;
	private readonly TextBlock volumeIcon;
	private readonly Popup volumePopup = new();
	/// <summary>
	/// The volume runs from 0 to 100 and is handed to the playback as a fraction, so 50 becomes
	/// 0.5f, both here and when a playback is opened.
	/// </summary>
	private readonly Slider volume = new() { Orientation = Orientation.Vertical, Height = 110, Width = 26, Minimum = 0, Maximum = 100, Value = 100, SmallChange = 5, LargeChange = 10, IsMoveToPointEnabled = true };
	private readonly TextBlock playIcon;
	private readonly Slider bar;
	private readonly TextBlock elapsed, total;
	/// <summary>
	/// Runs only while audio is playing: Start starts it, and Pause, Release and Tick stop it.
	/// </summary>
	private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromMilliseconds(100) };

	private static readonly TimeSpan Jump = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Null means there is no audio: HasAudio is then false and Load disables every control.
	/// </summary>
	private string? path;
	private AudioPlayback? playback;
	/// <summary>
	/// A length of zero means unknown. SeekTo then sets no upper bound and the total label stays
	/// empty. The position field holds the last known position while no playback is open, and the
	/// next open starts from it.
	/// </summary>
	private TimeSpan length, position;
	/// <summary>
	/// settingBar is true only while ShowState writes the slider, so its ValueChanged handler does
	/// not seek. dragging covers any scrub, by thumb or by track. draggingTrack covers only a track
	/// press that holds mouse capture.
	/// </summary>
	private bool settingBar, dragging, draggingTrack;
	/// <summary>
	/// opening is the open task still pending, which concurrent callers share.
	/// </summary>
	private Task<bool>? opening;
	/// <summary>
	/// A generation number that every open attempt and every Release increments. An open whose
	/// number no longer matches when it finishes is discarded.
	/// </summary>
	private int opens;
	/// <summary>
	/// Not null only while an excerpt is active. FinishExcerpt runs it exactly once.
	/// </summary>
	private Action? excerptEnded;

	/// <summary>Fires as the playback position changes — the transcript follows it. <c>scrubbed</c> is
	/// true when the listener should jump to the new position rather than merely checking that the
	/// visible turn is still the right one.</summary>
	public event Action<TimeSpan, bool>? PositionChanged;

	public AudioPlayerBar()
	{
		// Position minus ten seconds may fall below zero. SeekTo clamps it to zero.
		back = Round(Skip("\uEB9E", "10", true), Telranex.Core.Localization.Localized.T("Back 10 seconds", "Indietro di 10 secondi"), () => Seek(Position - Jump));
		playIcon = Glyph("\uE768", 16);
		// The empty label leaves Round's tooltip and automation name unset. ShowState fills them
		// with Play or Pause.
		play = Round(playIcon, "", Toggle);
		play.SetResourceReference(StyleProperty, "PrimaryButton");
		// Round set a transparent background as a local value. Clearing it lets the PrimaryButton
		// style's background show through.
		play.ClearValue(BackgroundProperty);
		playIcon.Foreground = Brushes.White;
		play.Height = play.MinHeight = play.Width = 38;
		play.Margin = new Thickness(4, 0, 4, 0);
		forward = Round(Skip("\uEB9D", "10", false), Telranex.Core.Localization.Localized.T("Forward 10 seconds", "Avanti di 10 secondi"), () => Seek(Position + Jump));
		volumeIcon = Glyph("\uE767", 17);
		volumeIcon.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
		volumeButton = Round(volumeIcon, Telranex.Core.Localization.Localized.T("Volume", "Volume"), () => volumePopup.IsOpen = !volumePopup.IsOpen);
		volumeButton.Width = 34;
		volumeButton.Margin = new Thickness(8, 0, 0, 0);
		SetUpVolumePopup();

		elapsed = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MinWidth = 32, TextAlignment = TextAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
		elapsed.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");
		total = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MinWidth = 32 };
		total.SetResourceReference(TextBlock.ForegroundProperty, "TelranexMuted");

		// The value is in seconds. The maximum of 1 is only a starting point, which ShowState
		// replaces with the length in seconds.
		bar = new Slider { Minimum = 0, Maximum = 1, IsMoveToPointEnabled = true, SmallChange = 5, LargeChange = 30, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), Focusable = true };
		AutomationProperties.SetName(bar, Telranex.Core.Localization.Localized.T("Position in the recording", "Posizione nella registrazione"));
		var brand = Application.Current?.TryFindResource("TelranexBrand") as Brush
			?? new SolidColorBrush(Color.FromRgb(43, 47, 224));
		// Each key is overridden in both sliders' local resources with the same brand brush, so
		// the thumbs and value fills follow the brand colour.
		foreach (var name in new[] { "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed", "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed" })
			bar.Resources[name] = volume.Resources[name] = brand;

		var row = new Grid();
		// Eight columns: column 0 is left for the chapter button that SetUpTimeline inserts, and
		// columns 1 to 7 hold back, play, forward, elapsed, the bar (the star column), total and
		// volume.
		foreach (var width in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
		var column = 1;
		foreach (UIElement each in new UIElement[] { back, play, forward, elapsed, bar, total, volumeButton })
		{
			Grid.SetColumn(each, column++);
			row.Children.Add(each);
		}
		// This must follow the column layout, because it reads the bar's column to lay the marker
		// canvas over it.
		SetUpTimeline(row);

		Child = row;
		Padding = new Thickness(8);
		Margin = new Thickness(0, 10, 0, 0);
		BorderThickness = new Thickness(0, 1, 0, 0);
		SetResourceReference(BorderBrushProperty, "TelranexStroke");
		Visibility = Visibility.Collapsed;

		// Moving the bar is a seek — whether the user dragged the thumb or clicked the track. Moving
		// it here, instead, means nothing (the position comes from the playback itself).
		bar.ValueChanged += (_, _) =>
		{
			if (settingBar) return;
			// During a scrub the new value is only previewed (elapsed text and PositionChanged).
			// The playback itself moves in FinishScrub.
			if (dragging) ShowSeekPreview();
			else Seek(SliderPosition);
		};
		bar.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => { dragging = true; CloseTimelinePreview(); }));
		bar.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, e) =>
		{
			// A track scrub is ended by its own mouse-up, capture-loss and Escape handlers, so
			// this handler only ends thumb drags.
			if (!draggingTrack) FinishScrub(e.Canceled);
		}));
		clock.Tick += (_, _) => Tick();
		// A hidden card would play on with nothing watching it. Stop it with the card.
		IsVisibleChanged += (_, _) =>
		{
			if (IsVisible) return;
			CloseTimelinePreview();
			// Cancels a track scrub, which returns the bar to the playback position.
			if (draggingTrack) FinishScrub(true);
			volumePopup.IsOpen = chapterMenu.IsOpen = false;
			Pause();
		};
		ShowState();
	}

	private void SetUpVolumePopup()
	{
		AutomationProperties.SetName(volume, Telranex.Core.Localization.Localized.T("Playback volume", "Volume di riproduzione"));
		volume.ValueChanged += (_, _) =>
		{
			// With no playback open, OpenPlaybackAsync applies the slider's value once it opens
			// one.
			if (playback is not null) playback.Volume = (float)(volume.Value / 100);
			volumeIcon.Text = volume.Value == 0 ? "\uE74F" : "\uE767";
		};
		var card = Ui.Box(volume);
		card.Padding = new Thickness(5, 9, 5, 9);
		volumePopup.Child = card;
		volumePopup.AllowsTransparency = true;
		volumePopup.Placement = PlacementMode.Top;
		volumePopup.PlacementTarget = volumeButton;
		volumePopup.VerticalOffset = -6;
		volumePopup.StaysOpen = true;
		Action? untrackOwner = null;
		volumePopup.Opened += (_, _) =>
		{
			if (Window.GetWindow(volumeButton) is { } window)
				untrackOwner = Ui.TrackOwner(window, volumePopup, allow: [volumeButton, card]);
			volume.Focus();
		};
		volumePopup.Closed += (_, _) =>
		{
			untrackOwner?.Invoke();
			untrackOwner = null;
		};
		card.PreviewKeyDown += (_, e) =>
		{
			// Escape closes the popup and puts focus back on the volume button, so keyboard users
			// are not stranded.
			if (e.Key != Key.Escape) return;
			volumePopup.IsOpen = false;
			volumeButton.Focus();
			e.Handled = true;
		};
	}

	public bool HasAudio => path is not null;
	public bool IsPlaying => playback?.IsPlaying ?? false;
	/// <summary>
	/// An open playback's own position takes priority. Otherwise the stored position is reported.
	/// </summary>
	public TimeSpan Position => playback?.Position ?? position;

	/// <summary>
	/// During a scrub this reports where the slider points rather than where the audio is.
	/// </summary>
	internal TimeSpan DisplayedPosition => dragging ? SliderPosition : Position;

	private TimeSpan SliderPosition => TimeSpan.FromSeconds(bar.Value);

	private void ShowSeekPreview()
	{
		var preview = SliderPosition;
		elapsed.Text = Telranex.Core.Processing.TranscriptWriter.FormatTimestamp((long)preview.TotalMilliseconds);
		PositionChanged?.Invoke(preview, true);
	}

	/// <summary>Switches to another session's audio without starting it.</summary>
	public void Load(string? audio, TimeSpan knownLength)
	{
		// Paths that differ only in case count as the same file, and so does null compared with
		// null. Both cases return without releasing anything.
		if (string.Equals(audio, path, StringComparison.OrdinalIgnoreCase))
		{
			// A card can be instantiated before its file length has been read. Nothing has
			// been opened in that interval, so correct the slider's maximum in place rather
			// than decoding the whole track just to change a label and a seek range.
			if (playback is null && knownLength > TimeSpan.Zero && knownLength != length)
			{
				length = knownLength;
				ShowState();
			}
			return;
		}
		// Release disposes the old file's playback and runs any pending excerpt callback before
		// the path changes. The position it saves is then reset to zero for the new file.
		Release();
		path = audio;
		length = knownLength;
		position = TimeSpan.Zero;
		play.ToolTip = null;
		// A null path disables every control. A new non-null path re-enables controls that Fail
		// had disabled.
		play.IsEnabled = back.IsEnabled = forward.IsEnabled = bar.IsEnabled = volumeButton.IsEnabled = audio is not null;
		ShowState();
		PositionChanged?.Invoke(position, false);
	}

	/// <summary>Closes the playback and forgets the file, so there is nothing of it on screen and
	/// nothing held open — for when the card no longer shows it.</summary>
	public void Release()
	{
		CloseTimelinePreview();
		dragging = false;
		if (draggingTrack)
		{
			draggingTrack = false;
			bar.ReleaseMouseCapture();
		}
		// Incrementing opens makes any open still in flight see a mismatch and dispose what it
		// built.
		opens++;
		opening = null;
		volumePopup.IsOpen = false;
		chapterMenu.IsOpen = false;
		clock.Stop();
		// The position is saved before disposing, so a later open resumes from the same point.
		if (playback is not null) position = playback.Position;
		playback?.Dispose();
		playback = null;
		FinishExcerpt();
		ShowState();
	}

	public void Pause()
	{
		// Pausing an excerpt ends it outright: StopExcerpt releases the playback and runs its
		// callback, and listeners then get the saved position.
		if (excerptEnded is not null)
		{
			StopExcerpt();
			PositionChanged?.Invoke(position, false);
			return;
		}
		if (playback is null) return;
		playback.Pause();
		clock.Stop();
		var held = playback.Position;
		ShowState(held);
		// During a scrub the preview has already reported the slider's position, so the held
		// position is not sent.
		if (!dragging) PositionChanged?.Invoke(held, false);
	}

	/// <summary>Starts playing from a given moment — a transcript turn's timestamp, say — opening the
	/// playback if it wasn't already open.</summary>
	public async void PlayFrom(TimeSpan moment)
	{
		// Ends any running excerpt first, and its callback runs.
		FinishExcerpt();
		// The checks are repeated after the await, because the playback may have been released, or
		// an excerpt started, while the file was opening.
		if (!await OpenAsync() || playback is null || excerptEnded is not null) return;
		Seek(moment);
		// Seek can call Fail, which clears playback, so it is checked again.
		if (playback is not null) Start();
	}

	/// <summary>Plays the stretch [from, to) — one transcript turn. The provided callback runs once
	/// the excerpt ends, fails, or is stopped or replaced.</summary>
	public async void PlayExcerpt(TimeSpan from, TimeSpan to, Action finished)
	{
		FinishExcerpt();
		// The field is set before awaiting so that a Release during the open clears it through
		// FinishExcerpt, and the check below notices.
		excerptEnded = finished;
		var opened = await OpenAsync();
		if (excerptEnded != finished) return; // Released or replaced while opening.
		// A start at or beyond the known length has nothing to play, so the excerpt ends and its
		// callback runs at once. An unknown (zero) length sets no bound, as in SeekTo.
		if (!opened || (length > TimeSpan.Zero && from >= length))
		{
			// Release runs FinishExcerpt, so the callback fires at once. For example, with a
			// length of 60 s and a start of 75 s, nothing plays.
			StopExcerpt();
			return;
		}
		// SeekTo is used instead of Seek, which would run FinishExcerpt and end the excerpt just
		// begun. The end bound goes to the playback's own Seek.
		SeekTo(from, to);
		if (playback is not null) Start();
	}

	/// <summary>Stops a transcript-turn excerpt without touching ordinary source playback.</summary>
	public void StopExcerpt()
	{
		// Only an active excerpt is stopped, and it is stopped by releasing the whole playback
		// rather than by pausing.
		if (excerptEnded is not null) Release();
	}

	private void FinishExcerpt()
	{
		// The field is cleared before invoking, so the callback runs once even if it calls back
		// into this class or starts another excerpt.
		var callback = excerptEnded;
		excerptEnded = null;
		callback?.Invoke();
	}

	private async void Toggle()
	{
		// While an excerpt is active the button acts as stop, since Pause ends the excerpt.
		if (IsPlaying || excerptEnded is not null) { Pause(); return; }
		if (!await OpenAsync() || playback is null || excerptEnded is not null) return;
		// Play from where it stopped — but if it had played to the end, start over, since playing a
		// finished recording does nothing.
		if (length > TimeSpan.Zero && playback.Position >= length - TimeSpan.FromMilliseconds(300))
			Seek(TimeSpan.Zero);
		if (playback is not null) Start();
	}

	private void Start()
	{
		// Only exceptions that AudioPlayback.IsPlaybackProblem accepts are caught and disable the
		// bar. Any other exception propagates.
		try { playback!.Play(); }
		catch (Exception exception) when (AudioPlayback.IsPlaybackProblem(exception)) { Fail(); return; }
		clock.Start();
		ShowState();
	}

	/// <summary>Makes sure the file is open, returning whether it could be: false when there is
	/// nothing to play or the audio device/format cannot be used. Concurrent callers share one open
	/// task, so a single play attempt cannot leave two playback graphs behind.</summary>
	private Task<bool> OpenAsync()
	{
		if (playback is not null) return Task.FromResult(true);
		if (path is not { } file) return Task.FromResult(false);
		// A second caller gets the same pending task, so it never starts a second open.
		if (opening is not null) return opening;
		// The pre-increment gives this attempt its own number, which is compared later.
		var open = OpenPlaybackAsync(file, ++opens);
		// Only an open that is still running is stored. A completed one has already set playback
		// or failed.
		if (!open.IsCompleted) opening = open;
		return open;
	}

	private async Task<bool> OpenPlaybackAsync(string file, int asked)
	{
		// Captured so the playback is created at the position current when the request was made.
		// If the user seeks meanwhile, the check below applies the newer position.
		var wanted = position;
		try
		{
			// The playback is built on the thread pool. The continuation resumes on the captured
			// dispatcher context, so the fields below are touched on the UI thread.
			var opened = await Task.Run(() => new AudioPlayback(file, wanted));
			// The result is stale if Release or a newer open changed opens, or if a playback
			// already exists. It is disposed and reported as not opened.
			if (asked != opens || playback is not null) { opened.Dispose(); return false; }
			playback = opened;
			playback.Volume = (float)(volume.Value / 100);
			if (position != wanted) playback.Position = position;
			// Only a positive length from the playback replaces the known length. Otherwise the
			// value passed to Load stays.
			if (playback.Length > TimeSpan.Zero) length = playback.Length;
			return true;
		}
		catch (Exception exception) when (AudioPlayback.IsPlaybackProblem(exception))
		{
			// A failure from a superseded attempt is ignored, so it cannot tear down newer state.
			if (asked == opens) Fail();
			return false;
		}
		finally
		{
			// Only the current attempt clears opening. A stale one must not drop a newer pending
			// task.
			if (asked == opens) opening = null;
		}
	}

	private void Fail()
	{
		// Release comes first and then the controls are disabled. Load with the same path returns
		// early, so the controls are re-enabled only by loading a different path.
		Release();
		back.IsEnabled = forward.IsEnabled = bar.IsEnabled = volumeButton.IsEnabled = false;
		play.IsEnabled = false;
		play.ToolTip = Telranex.Core.Localization.Localized.T("This audio can't be played here.", "Non è possibile riprodurre questo audio.");
		ToolTipService.SetShowOnDisabled(play, true);
	}

	/// <summary>
	/// The public seek first ends any excerpt, which runs its callback, and then moves.
	/// </summary>
	public void Seek(TimeSpan moment) { FinishExcerpt(); SeekTo(moment); }

	private void SeekTo(TimeSpan moment, TimeSpan? excerptEnd = null)
	{
		// An unknown length sets no upper bound. Example: with a length of 60 s, a request for 75
		// s becomes 60 s and one for −3 s becomes 0.
		var limit = length > TimeSpan.Zero ? length : TimeSpan.MaxValue;
		moment = moment < TimeSpan.Zero ? TimeSpan.Zero : moment > limit ? limit : moment;
		// Stored even when no playback is open, so the next open starts at this point.
		position = moment;
		if (playback is not null) try { playback.Seek(moment, excerptEnd); }
			catch (Exception exception) when (AudioPlayback.IsPlaybackProblem(exception)) { Fail(); return; }
		ShowState(moment);
		PositionChanged?.Invoke(moment, true);
	}

	private void Tick()
	{
		// Once nothing is open there is nothing to poll, so the timer stops itself.
		if (playback is null) { clock.Stop(); return; }
		var at = playback.Position;
		// Playback stopped on its own, at the end of the file or of an excerpt. An active excerpt
		// is ended, except during a scrub, which FinishScrub settles.
		if (!IsPlaying)
		{
			clock.Stop();
			if (!dragging) StopExcerpt();
		}
		if (dragging) return; // Don't fight the user's own hand on the bar.
		ShowState(at);
		PositionChanged?.Invoke(at, false);
	}

	private void ShowState(TimeSpan? at = null)
	{
		// The caller may pass a position it has already read, so this method does not read it a
		// second time.
		var shown = at ?? Position;
		var playing = IsPlaying;
		playIcon.Text = playing ? "\uE769" : "\uE768";
		var label = playing ? Telranex.Core.Localization.Localized.T("Pause", "Pausa") : Telranex.Core.Localization.Localized.T("Play", "Riproduci");
		AutomationProperties.SetName(play, label);
		if (play.IsEnabled) play.ToolTip = label;

		// The flag keeps these writes from being taken as a user seek, and finally resets it even
		// if a write throws.
		settingBar = true;
		try
		{
			// The maximum is at least 1 so the slider keeps a range when the length is unknown.
			// The value is clamped to the maximum.
			bar.Maximum = Math.Max(1, length.TotalSeconds);
			if (!dragging) bar.Value = Math.Min(bar.Maximum, shown.TotalSeconds);
		}
		finally { settingBar = false; }
		if (!dragging) elapsed.Text = Telranex.Core.Processing.TranscriptWriter.FormatTimestamp((long)shown.TotalMilliseconds);
		total.Text = length > TimeSpan.Zero ? Telranex.Core.Processing.TranscriptWriter.FormatTimestamp((long)length.TotalMilliseconds) : "";
		// Marker x positions depend on the length, so a change since the last draw queues a
		// redraw.
		if (markedLength != length) QueueMarks();
	}

	public void Dispose() => Release();

	private static TextBlock Glyph(string glyph, double size) => new()
	{
		Text = glyph,
		FontSize = size,
		FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
		VerticalAlignment = VerticalAlignment.Center,
		HorizontalAlignment = HorizontalAlignment.Center,
	};

	/// <summary>Ten seconds back or forward — whichever way <paramref name="glyphFirst"/> says: a back
	/// arrow reads better with the arrow first ("<c>◀10</c>"), a forward one with the number ("10▶").</summary>
	private static StackPanel Skip(string glyph, string seconds, bool glyphFirst)
	{
		var arrow = Ui.Brush(Glyph(glyph, 13), TextBlock.ForegroundProperty, "TelranexInk");
		var number = Ui.Brush(new TextBlock
		{
			Text = seconds,
			FontSize = 12, FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
		}, TextBlock.ForegroundProperty, "TelranexInk");
		// The three-pixel gap always sits on the side facing the number.
		arrow.Margin = glyphFirst ? new Thickness(0, 1, 3, 0) : new Thickness(3, 1, 0, 0);
		return new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Children = { glyphFirst ? arrow : number, glyphFirst ? number : arrow },
		};
	}

	/// <summary>
	/// A shared factory for the bar's small buttons. An empty label leaves the tooltip and
	/// automation name unset.
	/// </summary>
	private static Button Round(UIElement content, string label, Action onClick)
	{
		var button = new Button
		{
			Content = content,
			MinWidth = 0, MinHeight = 34, Height = 34, Width = 48,
			Padding = new Thickness(0),
			Background = Brushes.Transparent,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// These share the template of the card's other actions.
		button.SetResourceReference(FrameworkElement.StyleProperty, "RecorderToggleButton");
		if (label.Length > 0) { button.ToolTip = label; AutomationProperties.SetName(button, label); }
		button.Click += (_, _) => onClick();
		return button;
	}

	private const string BookmarkShape = "M2,1 L12,1 L12,15 L7,11 L2,15 Z";
	/// <summary>
	/// The height of a marker button and the pixel distance below which markers merge into one
	/// group.
	/// </summary>
	private const double MarkerSize = 14;
	/// <summary>
	/// Bookmarks are raised this many pixels above the rail, so they sit apart from the search
	/// diamonds drawn on it.
	/// </summary>
	private const double BookmarkOffset = 13;

	/// <summary>
	/// Laid over the slider's column and holds one button per marker group.
	/// </summary>
	private readonly Canvas timelineMarks = new();
	private readonly Popup timelinePopup = new() { AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Top };
	private readonly ContextMenu chapterMenu = new() { Placement = PlacementMode.Top, MaxHeight = 400 };
	private readonly Grid previewPanel = new() { IsHitTestVisible = false, UseLayoutRounding = true, SnapsToDevicePixels = true };
	private readonly Border previewCard = new() { CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 7, 12, 10), BorderThickness = new Thickness(1) };
	private readonly Path pointer = new() { Data = Geometry.Parse("M0,0 L5,5 L10,0"), StrokeThickness = 1 };
	private readonly TextBlock previewTopic = new() { FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
	private readonly TextBlock previewTime = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
	private readonly TextBlock previewSpeaker = new() { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 0, 0) };
	private readonly TextBlock previewLine = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 66, Margin = new Thickness(1, 2, 0, 0) };
	/// <summary>
	/// Gives a 100 ms grace after the pointer leaves the markers, and closes the preview only if
	/// the pointer has not come back.
	/// </summary>
	private readonly DispatcherTimer leavePreview = new() { Interval = TimeSpan.FromMilliseconds(100) };
	private Button chapterButton = null!;
	private Window? previewOwner;
	/// <summary>
	/// Maps a bookmark to its passage for the preview. A null result or empty text closes the
	/// preview instead.
	/// </summary>
	private Func<TranscriptBookmark, TimelinePassage?>? bookmarkPassage;
	private Func<int, TimelinePassage?>? passageForSearchHit;
	private IReadOnlyList<TimelineSearchHit> searchHits = [];
	private IReadOnlyList<TranscriptBookmark> bookmarks = [];
	private IReadOnlyList<TimelineChapter> timelineChapters = [];
	/// <summary>
	/// Together with displayedSearchMatch, lets FillPreview run again only when the passage or the
	/// highlight mode changes.
	/// </summary>
	private TimelinePassage? displayedPassage;
	private bool displayedSearchMatch;
	/// <summary>
	/// The marker's x in the bar's coordinates, used to aim the preview's pointer arrow.
	/// </summary>
	private double previewX;
	/// <summary>
	/// Merges repeated redraw requests into a single dispatcher callback.
	/// </summary>
	private bool marksQueued;
	/// <summary>
	/// The length used by the last draw. ShowState compares it to decide whether to redraw.
	/// </summary>
	private TimeSpan markedLength;

	internal event Action<TranscriptBookmark>? BookmarkRequested;
	internal event Action<TimelineSearchHit>? SearchHitRequested;
	internal event Action<long>? ChapterRequested;

	private void SetUpTimeline(Grid row)
	{
		var label = Telranex.Core.Localization.Localized.T("Chapters", "Capitoli");
		var icon = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeights.SemiBold };
		icon.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
		// The chapter button takes the first column, left free for it.
		chapterButton = Round(icon, label, () => { CloseTimelinePreview(); volumePopup.IsOpen = false; chapterMenu.IsOpen = true; });
		chapterButton.Width = double.NaN; // Let the localised word fit naturally.
		chapterButton.Margin = new Thickness(0, 0, 4, 0);
		chapterButton.Padding = new Thickness(8, 0, 8, 0);
		row.Children.Insert(0, chapterButton);
		chapterMenu.PlacementTarget = chapterButton;
		chapterButton.ContextMenu = chapterMenu;
		// Must come after chapterButton is assigned, because SetChapters writes to it. With no
		// chapters the button starts disabled.
		SetChapters([]);

		// Shares the bar's grid column, so marker x positions computed against the rail line up
		// with it.
		Grid.SetColumn(timelineMarks, Grid.GetColumn(bar));
		row.Children.Add(timelineMarks);
		previewTopic.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
		previewTime.SetResourceReference(TextBlock.ForegroundProperty, "TelranexBrand");
		var header = new DockPanel();
		DockPanel.SetDock(previewTime, Dock.Right);
		header.Children.Add(previewTime);
		header.Children.Add(previewTopic);
		previewLine.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
		previewCard.Child = new StackPanel { Children = { header, previewSpeaker, previewLine } };
		previewCard.SetResourceReference(BackgroundProperty, "TelranexCard");
		previewCard.SetResourceReference(BorderBrushProperty, "TelranexStroke");
		previewCard.Margin = new Thickness(3, 3, 3, 8);
		TextOptions.SetTextFormattingMode(previewCard, TextFormattingMode.Display);
		RenderOptions.SetClearTypeHint(previewCard, ClearTypeHint.Enabled);
		// The normal light theme's card colour is nearly the popup background. A soft shadow gives the
		// ruled edges enough separation without inventing another colour or blurring its text.
		if (!SystemParameters.HighContrast)
		{
			// The shadow border is added before the card, so it draws behind the card with the
			// same corners and margin.
			var shadow = new Border { CornerRadius = previewCard.CornerRadius, Margin = previewCard.Margin, Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.18 } };
			shadow.SetResourceReference(BackgroundProperty, "TelranexCard");
			previewPanel.Children.Add(shadow);
		}
		previewPanel.Children.Add(previewCard);
		var pointerLayer = new Canvas { Height = 6, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 3), IsHitTestVisible = false };
		pointer.SetResourceReference(Shape.FillProperty, "TelranexCard");
		pointer.SetResourceReference(Shape.StrokeProperty, "TelranexStroke");
		pointerLayer.Children.Add(pointer);
		previewPanel.Children.Add(pointerLayer);
		timelinePopup.Child = previewPanel;
		timelinePopup.PlacementTarget = bar;
		timelinePopup.Opened += (_, _) =>
		{
			// The preview closes when its window deactivates. The handler is removed again on
			// Closed.
			previewOwner = Window.GetWindow(this);
			if (previewOwner is not null) previewOwner.Deactivated += OwnerDeactivated;
			// The pointer is aligned once the popup opens, because AlignPreviewPointer needs the
			// panel to be in a presentation source.
			AlignPreviewPointer();
		};
		timelinePopup.Closed += (_, _) =>
		{
			if (previewOwner is not null) previewOwner.Deactivated -= OwnerDeactivated;
			previewOwner = null;
		};
		leavePreview.Tick += (_, _) => { leavePreview.Stop(); if (!timelineMarks.IsMouseOver) CloseTimelinePreview(); };
		bar.MouseMove += MoveOverTimeline;
		// Pressing the track, even where another element handled the press, starts a scrub that
		// follows the pointer until release; the thumb keeps its own drag.
		row.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, e) =>
		{
			if (e.ChangedButton != MouseButton.Left || !bar.IsEnabled || e.OriginalSource is not Visual visual
				|| visual != bar && !bar.IsAncestorOf(visual)) return;
			// Presses on the thumb are left to the thumb's own drag and only close the preview.
			if (bar.Template?.FindName("PART_Track", bar) is Track track && track.Thumb is { } thumb
				&& (visual == thumb || thumb.IsAncestorOf(visual))) { CloseTimelinePreview(); return; }
			// With no known length, a pointer position cannot be mapped to a time, so no scrub
			// starts.
			if (length <= TimeSpan.Zero) return;
			draggingTrack = dragging = true;
			CloseTimelinePreview();
			// If capture fails, the flags are undone, so no scrub is left waiting for a mouse-up
			// that may never come.
			if (!bar.CaptureMouse())
			{
				draggingTrack = dragging = false;
				return;
			}
			bar.Focus();
			DragTrackTo(e.GetPosition(bar).X);
			// Marking the press handled keeps the slider's own move-to-point from moving the value
			// a second time.
			e.Handled = true;
		}), true);
		bar.PreviewMouseLeftButtonUp += (_, e) =>
		{
			if (!draggingTrack) return;
			DragTrackTo(e.GetPosition(bar).X);
			FinishScrub(false);
			e.Handled = true;
		};
		// Capture lost for any other reason cancels the scrub. Only loss raised on the bar itself
		// counts.
		bar.LostMouseCapture += (_, e) => { if (draggingTrack && e.OriginalSource == bar) FinishScrub(true); };
		bar.PreviewKeyDown += (_, e) =>
		{
			if (e.Key != Key.Escape) return;
			// While scrubbing, this cancels the temporary position. Otherwise it closes the preview.
			if (draggingTrack) { FinishScrub(true); e.Handled = true; return; }
			if (timelinePopup.IsOpen) { CloseTimelinePreview(); e.Handled = true; }
		};
		timelineMarks.MouseLeave += (_, _) => DelayClosingPreview();
		// Marker x positions depend on the rail's measured width, so loading and resizing both
		// redraw them.
		bar.Loaded += (_, _) => QueueMarks();
		bar.SizeChanged += (_, _) => QueueMarks();
		Unloaded += (_, _) => CloseTimelinePreview();
	}

	private void MoveOverTimeline(object sender, MouseEventArgs e)
	{
		// During a track scrub the value follows the pointer. Otherwise moving over the bar
		// itself, rather than over a marker, closes the preview.
		if (draggingTrack) DragTrackTo(e.GetPosition(bar).X);
		else if (timelinePopup.IsOpen) CloseTimelinePreview();
	}

	internal void SetTimeline(Func<TranscriptBookmark, TimelinePassage?> bookmarkPassage,
		IReadOnlyList<TimelineSearchHit> hits, IReadOnlyList<TranscriptBookmark> bookmarks,
		IReadOnlyList<TimelineChapter> chapters, Func<int, TimelinePassage?>? searchPassage = null)
	{
		// The preview may show a passage from the old sources, so it closes first.
		CloseTimelinePreview();
		this.bookmarkPassage = bookmarkPassage;
		passageForSearchHit = searchPassage;
		searchHits = hits;
		this.bookmarks = bookmarks;
		// SequenceEqual compares elements with their own equality, so an equal chapter list keeps
		// the existing menu. Markers are always redrawn.
		if (!timelineChapters.SequenceEqual(chapters))
			SetChapters(chapters);
		QueueMarks();
	}

	private void SetChapters(IReadOnlyList<TimelineChapter> chapters)
	{
		timelineChapters = chapters;
		chapterMenu.IsOpen = false;
		chapterMenu.Items.Clear();
		chapterButton.IsEnabled = chapters.Count > 0;
		chapterButton.ToolTip = chapterButton.IsEnabled ? Telranex.Core.Localization.Localized.T("Chapters", "Capitoli") : Telranex.Core.Localization.Localized.T("No chapters available", "Nessun capitolo disponibile");
		ToolTipService.SetShowOnDisabled(chapterButton, true);
		foreach (var chapter in chapters)
		{
			// Each item reads as the timestamp followed by two spaces and the title.
			var label = TranscriptWriter.FormatTimestamp(chapter.Time) + "  " + chapter.Title;
			var item = new MenuItem
			{
				Header = new TextBlock { Text = label, MaxWidth = 320, TextWrapping = TextWrapping.Wrap },
				Icon = Ui.MenuIcon("\uE8F1"),
			};
			AutomationProperties.SetName(item, label);
			// Each item raises ChapterRequested with the time of its own chapter.
			item.Click += (_, _) => ChapterRequested?.Invoke(chapter.Time);
			chapterMenu.Items.Add(item);
		}
	}

	private void OwnerDeactivated(object? sender, EventArgs e) => CloseTimelinePreview();

	private void DelayClosingPreview()
	{
		if (timelinePopup.IsOpen) leavePreview.Start();
	}

	private void CloseTimelinePreview()
	{
		leavePreview.Stop();
		timelinePopup.IsOpen = false;
		displayedPassage = null;
	}

	/// <summary>The slider's template has a fixed thumb and a per-template track rail. Measure it,
	/// rather than estimating, so markers, hot areas and drag both follow the live template. Offsets are
	/// in the slider's coordinates; the fallback uses the slider's whole width if its template is absent.</summary>
	private (double Left, double Right, double CenterY) SliderRail()
	{
		// Example: a track at x = 10 with a width of 200 and a 12 px thumb gives a rail from 16 to
		// 204, the span the thumb's centre can travel.
		if (bar.Template?.FindName("PART_Track", bar) is Track track && track.ActualWidth > 0)
		{
			var start = track.TranslatePoint(new Point(0, track.ActualHeight / 2), bar);
			var radius = (track.Thumb?.ActualWidth ?? 0) / 2;
			return (start.X + radius, start.X + track.ActualWidth - radius, start.Y);
		}
		return (0, bar.ActualWidth, bar.ActualHeight / 2);
	}

	/// <summary>
	/// No previews during a scrub, while the bar is hidden, or while it is disabled.
	/// </summary>
	private bool CanPreview => !dragging && IsVisible && bar.IsEnabled;
	internal void PreviewBookmark(TranscriptBookmark bookmark, double barX)
	{ if (CanPreview) ShowTimelinePreview(bookmarkPassage?.Invoke(bookmark), bookmark.PositionMs, barX, false); }
	internal void PreviewSearchHit(TimelineSearchHit hit, double barX)
	{ if (CanPreview) ShowTimelinePreview(passageForSearchHit?.Invoke(hit.MatchIndex), hit.Time, barX, true); }

	private void DragTrackTo(double x)
	{
		var rail = SliderRail();
		var left = rail.Left; var right = rail.Right;
		// Example: with a rail from 16 to 216, x = 116 gives 0.5, which is 300 s when the maximum
		// is 600. Because dragging is set, ValueChanged only previews.
		if (right > left) bar.Value = Math.Clamp((x - left) / (right - left), 0, 1) * bar.Maximum;
	}

	private void FinishScrub(bool canceled)
	{
		// The dragging guard turns a second call, for example a capture loss after mouse-up, into
		// a no-op.
		if (!dragging) return;
		dragging = false;
		if (draggingTrack)
		{
			draggingTrack = false;
			if (bar.IsMouseCaptured) bar.ReleaseMouseCapture();
		}
		// A committed scrub seeks through the public Seek, which also ends any excerpt.
		if (!canceled) Seek(SliderPosition);
		else
		{
			// A cancelled scrub puts the bar back at the playback position. If audio has stopped
			// meanwhile, a pending excerpt ends here, since Tick skipped it during the scrub.
			if (!IsPlaying) StopExcerpt();
			ShowState();
			PositionChanged?.Invoke(Position, true);
		}
	}

	private void ShowTimelinePreview(TimelinePassage? passage, long ms, double barX, bool highlightSearch)
	{
		if (passage is null || string.IsNullOrWhiteSpace(passage.Text))
		{
			CloseTimelinePreview(); return;
		}
		leavePreview.Stop();
		previewX = barX;
		previewTime.Text = Telranex.Core.Processing.TranscriptWriter.FormatTimestamp(ms);
		if (passage != displayedPassage || highlightSearch != displayedSearchMatch) FillPreview(passage, highlightSearch);
		displayedPassage = passage;
		displayedSearchMatch = highlightSearch;
		var width = Math.Min(300, ActualWidth);
		// Before layout, ActualWidth is 0. The text has been filled, but the popup is not opened.
		if (width <= 0) return;
		var origin = bar.TranslatePoint(new Point(0, 0), this).X;
		// The x is relative to the bar, the popup's placement target. Example: width 800, card
		// 300, bar origin 100, barX 50 → 100 + 50 − 150 = 0 after clamping, so x = −100.
		var x = Math.Clamp(origin + barX - width / 2, 0, ActualWidth - width) - origin;
		// When bookmarks are drawn above the rail, the card is lifted further so it clears them.
		var clearance = bookmarks.Count > 0 ? 22 : 7;
		previewPanel.Width = width;
		timelinePopup.PlacementRectangle = new Rect(x, SliderRail().CenterY - clearance, width, 0);
		timelinePopup.IsOpen = true;
		AlignPreviewPointer();
	}

	private void AlignPreviewPointer()
	{
		if (PresentationSource.FromVisual(previewPanel) is null || PresentationSource.FromVisual(bar) is null) return;
		var point = bar.PointToScreen(new Point(previewX, 0));
		var x = previewPanel.PointFromScreen(point).X;
		// The arrow is 10 px wide, so subtracting 5 centres its tip on the marker. It is clamped
		// to stay 7 px inside the card's edges, so x = 4 becomes 7.
		Canvas.SetLeft(pointer, Math.Clamp(x - 5, 7, Math.Max(7, previewPanel.Width - 17)));
	}

	private void FillPreview(TimelinePassage passage, bool highlightSearch)
	{
		previewTopic.Text = passage.Topic ?? Telranex.Core.Localization.Localized.T("Transcript", "Trascrizione");
		previewSpeaker.Text = passage.Speaker;
		previewSpeaker.Visibility = string.IsNullOrWhiteSpace(passage.Speaker) ? Visibility.Collapsed : Visibility.Visible;
		if (passage.IsMe || passage.Speaker is null) previewSpeaker.SetResourceReference(TextBlock.ForegroundProperty, "TelranexBrand");
		else previewSpeaker.Foreground = TranscriptTurnRow.SpeakerColor(passage.Speaker);
		var raw = passage.Text;
		var start = passage.WordStart;
		var length = passage.WordLength;
		previewLine.Inlines.Clear();
		// Plain text is shown when highlighting is off or the range does not fit. Example: for
		// text of 20 characters, start 15 with length 8 exceeds the 5 characters remaining.
		if (!highlightSearch || start < 0 || length <= 0 || length > raw.Length - start)
		{
			previewLine.Text = raw;
			return;
		}
		var match = new Run(raw.Substring(start, length));
		// In high contrast the match uses the system highlight pair; otherwise the soft warning colour.
		if (SystemParameters.HighContrast)
		{
			match.SetResourceReference(Run.ForegroundProperty, SystemColors.HighlightTextBrushKey);
			match.SetResourceReference(Run.BackgroundProperty, SystemColors.HighlightBrushKey);
		}
		else match.SetResourceReference(Run.BackgroundProperty, "TelranexWarnSoft");
		// The text is split into three runs (before, match, after), so only the match carries the
		// highlight.
		previewLine.Inlines.AddRange(new Run[] { new Run(raw.Substring(0, start)), match, new Run(raw[(start + length)..]) });
	}

	private void QueueMarks()
	{
		if (marksQueued) return;
		marksQueued = true;
		// Loaded priority runs after layout, so SliderRail measures the current template and size.
		Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => { marksQueued = false; DrawTimelineMarks(); });
	}

	private void DrawTimelineMarks()
	{
		// Recorded even when nothing is drawn, so ShowState does not keep queuing redraws for the
		// same length.
		markedLength = length;
		timelineMarks.Children.Clear();
		var rail = SliderRail();
		var left = rail.Left; var right = rail.Right; var centerY = rail.CenterY;
		if (length <= TimeSpan.Zero || right <= left) return;

		if (searchHits.Count > 0) Draw(searchHits, hit => hit.Time, hit => SearchHitRequested?.Invoke(hit),
			PreviewSearchHit, hit => Telranex.Core.Localization.Localized.T($"Search match {hit.MatchIndex + 1}", $"Risultato {hit.MatchIndex + 1}") + " · " + Telranex.Core.Processing.TranscriptWriter.FormatTimestamp(hit.Time), isBookmark: false);
		if (bookmarks.Count > 0) Draw(bookmarks, bookmark => bookmark.PositionMs, bookmark => BookmarkRequested?.Invoke(bookmark),
			PreviewBookmark, bookmark => { var passage = bookmarkPassage?.Invoke(bookmark); var label = passage?.Text.Trim(); if (label is not null && label.Length > 65) label = label[..65].TrimEnd() + "…"; var time = TranscriptWriter.FormatTimestamp(bookmark.PositionMs); if (!string.IsNullOrWhiteSpace(passage?.Speaker)) time += " · " + passage.Speaker; return string.IsNullOrEmpty(label) ? time : time + " · " + label; }, isBookmark: true);

		void Draw<TMarker>(IReadOnlyList<TMarker> moments, Func<TMarker, long> time,
			Action<TMarker> select, Action<TMarker, double> preview, Func<TMarker, string> menuLabel, bool isBookmark)
		{
			// Markers outside 0 to length are dropped, and the rest are sorted so grouping and
			// hover slices can rely on order.
			var ordered = moments.Where(item => time(item) >= 0 && time(item) <= length.TotalMilliseconds).OrderBy(time).ToArray();
			// Example: a 300 px rail over 600,000 ms gives 0.0005 px per ms, so markers within
			// 28,000 ms of each other fall within 14 px.
			var pixelsPerMs = (right - left) / length.TotalMilliseconds;
			var railPoint = bar.TranslatePoint(new Point(left, centerY), timelineMarks);
			double XOf(TMarker marker) => railPoint.X + (time(marker) * pixelsPerMs);
			var markLabel = isBookmark ? Telranex.Core.Localization.Localized.T("Bookmark", "Segnalibro") : Telranex.Core.Localization.Localized.T("Search match", "Risultato della ricerca");
			for (var index = 0; index < ordered.Length;)
			{
				var first = time(ordered[index]); var end = index + 1;
				// Markers closer together than a marker's width are drawn as one group.
				while (end < ordered.Length && (time(ordered[end]) - first) * pixelsPerMs < MarkerSize) end++;
				var group = ordered[index..end];
				var start = XOf(group[0]) - 7;
				// A bookmark group spans from its first to its last marker. A search group is one
				// 14 px block at its first match.
				var stop = (isBookmark ? XOf(group[^1]) : XOf(group[0])) + 7;
				// A bookmark's hit area stops halfway to its neighbours, so adjacent areas never overlap.
				if (isBookmark && index > 0) start = Math.Max(start, (XOf(ordered[index - 1]) + XOf(group[0])) / 2);
				if (isBookmark && end < ordered.Length) stop = Math.Min(stop, (XOf(group[^1]) + XOf(ordered[end])) / 2);
				// Only a group of bookmarks needs hover slices: each gets its own share of the block,
				// so the preview follows the pointer across it.
				var hoverEnds = isBookmark && group.Length > 1 ? new double[group.Length] : [];
				for (int slice = 0, endRun; slice < hoverEnds.Length; slice = endRun)
				{
					endRun = slice + 1;
					// Bookmarks at the same instant split the stretch up to the next instant evenly.
					while (endRun < group.Length && time(group[endRun]) == time(group[slice])) endRun++;
					var from = slice == 0 ? start : hoverEnds[slice - 1];
					var to = endRun == group.Length ? stop : (XOf(group[slice]) + XOf(group[endRun])) / 2;
					// Example: from 100 to 130 with three bookmarks at one instant gives edges of
					// 110, 120 and 130.
					for (var id = slice; id < endRun; id++) hoverEnds[id] = from + (to - from) * (id - slice + 1) / (endRun - slice);
				}
				var announced = group.Length == 1 ? $"{markLabel} · {TranscriptWriter.FormatTimestamp(first)}" : isBookmark ? Telranex.Core.Localization.Localized.T($"{group.Length} bookmarks", $"{group.Length} segnalibri") : Telranex.Core.Localization.Localized.T($"{group.Length} search matches", $"{group.Length} risultati della ricerca");
				var mark = new Path { Data = Geometry.Parse(isBookmark ? BookmarkShape : "M4,0 L8,4 L4,8 L0,4 Z"), Stretch = Stretch.Fill, Width = 8, Height = isBookmark ? 10 : 8 };
				if (isBookmark) mark.SetResourceReference(Shape.FillProperty, "TelranexBrand");
				else if (SystemParameters.HighContrast) mark.Fill = SystemColors.HighlightBrush;
				else mark.SetResourceReference(Shape.FillProperty, "TelranexWarn");
				var menu = group.Length > 1 ? BuildMarkerMenu(group, select, menuLabel, isBookmark ? "\uE8A4" : "\uE721") : null;
				var button = Round(mark, announced, () =>
				{
					CloseTimelinePreview();
					if (group.Length == 1) select(group[0]); else if (menu is not null) menu.IsOpen = true;
				});
				button.ContextMenu = menu;
				if (menu is not null) menu.PlacementTarget = button;
				// The button's hit area covers the whole block worked out above.
				button.Width = stop - start;
				button.Height = button.MinHeight = MarkerSize;
				button.ToolTip = null; // The preview popup takes the tooltip's place.
				button.MouseMove += (_, e) =>
				{
					// No preview while a mouse button is held or the group's menu is open.
					if (e.LeftButton != MouseButtonState.Released || (menu?.IsOpen ?? false)) return;
					// BinarySearch on the right edges: a miss returns the complement of the first
					// larger edge, which is that slice, and an exact hit on an edge maps to the
					// slice ending there.
					var sliceIndex = hoverEnds.Length == 0 ? 0 : Array.BinarySearch(hoverEnds, e.GetPosition(timelineMarks).X);
					if (sliceIndex < 0) sliceIndex = Math.Min(~sliceIndex, group.Length - 1);
					preview(group[sliceIndex], e.GetPosition(bar).X);
				};
				// The button is centred vertically on the rail, and bookmarks are raised by
				// BookmarkOffset.
				Canvas.SetTop(button, railPoint.Y - (isBookmark ? BookmarkOffset : 0) - 7);
				Canvas.SetLeft(button, start);
				timelineMarks.Children.Add(button);
				index = end;
			}
		}
	}

	/// <summary>
	/// Builds a menu with one item per marker in a crowded group, each selecting its own marker. It
	/// is opened by a click or as the button's context menu.
	/// </summary>
	private ContextMenu BuildMarkerMenu<TMarker>(TMarker[] group, Action<TMarker> select, Func<TMarker, string> menuLabel, string glyph)
	{
		var menu = new ContextMenu { Placement = PlacementMode.Top, MaxHeight = 400 };
		// Keeping the preview open beside the menu would leave two popups under one cursor.
		menu.Opened += (_, _) => CloseTimelinePreview();
		foreach (var marker in group)
		{
			var item = new MenuItem { Header = menuLabel(marker), Icon = Ui.MenuIcon(glyph) };
			item.Click += (_, _) => select(marker);
			menu.Items.Add(item);
		}
		return menu;
	}
}
