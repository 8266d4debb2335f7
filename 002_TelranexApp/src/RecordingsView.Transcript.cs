using System;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

internal sealed partial class RecordingsView {

    /// <summary>A session as the list shows it, with its processing status.</summary>
    private sealed class Row(SessionListItem Item, ProcessingStatus? Status) {
        public SessionListItem Item { get; } = Item;

        /// <summary>Two rows show the same thing, ignoring the transcription progress and its timing.</summary>
        public bool Shows(Row other) {
            // Progress percentages and timing change constantly during transcription. Ignoring
            // them keeps a row that only advanced progress counted as unchanged. The static Equals
            // also handles a null status on either side.
            return Item == other.Item && Equals(WithoutProgress(Status), WithoutProgress(other.Status));

            static ProcessingStatus? WithoutProgress(ProcessingStatus? status) =>
                status == null ? null : status with { TranscriptionProgress = null, ProgressTiming = null };
        }
        public ProcessingStatus? Status { get; } = Status;

        /// <summary>"Started: Monday, July 7, 2025 at 17:06 · Duration: X min", localized ("Imported on" for an imported file); the duration appears once an audio length is known.</summary>
        public string TimeAndLength {
            get {
                // StartedAt is shown in the machine's local time zone.
                DateTimeOffset started = Item.StartedAt.ToLocalTime();
                string day = started.ToString(Localized.T("dddd, MMMM d, yyyy", "dddd d MMMM yyyy"), Localized.Culture);
                if (Localized.Current == InterfaceLanguage.Italian) {
                    day = Localized.Culture.TextInfo.ToTitleCase(day);   // .NET lowercases Italian weekday and month names
                }
                string arrival = Item.IsImported
                    ? Localized.T($"Imported on {day} at {started:H:mm}", $"Importata il {day} alle {started:H:mm}")
                    : Localized.T($"Started: {day} at {started:H:mm}", $"Iniziata: {day} alle {started:H:mm}");
                // A zero or negative duration means the length is not known yet, so only the start
                // line is shown.
                if (Item.DurationSeconds <= 0) {
                    return arrival;
                }
                // Rounds to the nearest minute with a floor of 1. Math.Round rounds halves to
                // even, so 20 s gives 1 min, 90 s gives 2 min and 150 s also gives 2 min.
                int minutes = Math.Max(1, (int)Math.Round(Item.DurationSeconds / 60.0));
                return arrival + Localized.T($" · Duration: {minutes} min", $" · Durata: {minutes} min");
            }
        }
    }
}
