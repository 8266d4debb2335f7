using System.Globalization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>
/// Names the speakers of a recording: turns the diarizer's raw voice ids into labels, matches
/// each block's voices against the voices heard so far, and settles the unnamed voices of a
/// whole recording into the people who spoke in it.
/// </summary>
static class RecordingSpeakers
{
	/// <summary>Identifies the diarizer and voice print models the prints come from.</summary>
	internal static string ModelKey { get; } =
		$"1:{ModelCatalog.SpeakerDiarizer.Sha256}:{ModelCatalog.VoicePrint.Sha256}";

	const double UnsureVoice = .35;

	internal static (IReadOnlyList<TranscriptSegment>, Dictionary<string, VoicePrint>) AssignLabels(
		IEnumerable<TranscriptSegment> segments, IReadOnlyDictionary<string, VoicePrint> heard)
	{
		// Segments are sorted by start so that raw[index] and cooked[index] stay the same segment,
		// which the loop below relies on.
		TranscriptSegment[] raw = [.. segments.OrderBy(segment => segment.StartMs)];
		IReadOnlyList<TranscriptSegment> cooked = SpeakerLabels.Assign(raw);
		Dictionary<string, VoicePrint> heardPrints = new(StringComparer.Ordinal);
		// Only prints whose raw id received a label carry over; an id that was heard but never
		// labelled is dropped.
		for (int index = 0; index < raw.Length; index++)
			if (raw[index].Speaker is { } id && cooked[index].Speaker is { } label)
				if (heard.TryGetValue(id, out VoicePrint? print))
					heardPrints[label] = print;
		return (cooked, heardPrints);
	}

	internal static (IReadOnlyList<TranscriptSegment>, Dictionary<string, VoicePrint>) LabelImport(
		IReadOnlyList<TranscriptSegment> segments, IReadOnlyList<VoiceTurn> turns,
		IReadOnlyDictionary<int, VoicePrint> voices)
	{
		IReadOnlyList<TranscriptSegment> joined = TranscriptSegments.Rejoin(
			[.. segments.Select(segment => segment with { Speaker = "" })]);
		Dictionary<string, VoicePrint> prints = voices.ToDictionary(
			pair => SpeakerLabels.Raw("", pair.Key.ToString(CultureInfo.InvariantCulture)),
			pair => pair.Value);
		return AssignLabels(SpeakerTurns.Label(joined, turns, "", 0, preserveShortVoices: false), prints);
	}

	/// <summary>A print needs a non-empty, finite, non-silent vector and a positive, finite duration.</summary>
	internal static bool IsUsable(VoicePrint? print)
	{
		return print?.Vector is { Length: > 0 } vector && print.Seconds > 0
			&& double.IsFinite(print.Seconds) && vector.All(float.IsFinite) && vector.Any(value => value != 0);
	}

	/// <summary>
	/// Labels a block's segments by its diarizer turns and matches each voice to the voices heard
	/// so far: a match the block is sure of reinforces the earlier voice, and a new voice heard
	/// long enough gets a number of its own. A microphone block only reinforces "me".
	/// </summary>
	internal static IReadOnlyList<TranscriptSegment> Attribute(
		IReadOnlyList<TranscriptSegment> segments,
		VoiceRegrouping block,
		bool isMic,
		long offset,
		Dictionary<string, VoicePrint> voices)
	{
		// A microphone block is taken as the owner's own voice, so its segments keep their labels
		// and only print 0 updates "me".
		if (isMic)
		{
			if (block.Voices.TryGetValue(0, out VoicePrint? print) && IsUsable(print))
				Hear("me", print);
			return segments;
		}
		// Without turns or prints there is nothing to match against, and the segments pass through
		// unchanged.
		if (block.Turns.Count == 0 || block.Voices.Count == 0) return segments;
		IReadOnlyList<TranscriptSegment> labelled = SpeakerTurns.Label(segments, block.Turns, "them", offset,
			preserveShortVoices: true);
		Dictionary<string, VoicePrint> blockVoices = block.Voices.ToDictionary(
			pair => SpeakerLabels.Raw("them", pair.Key.ToString(CultureInfo.InvariantCulture)),
			pair => pair.Value);
		// Voices the block was unsure of match on a lower bar and never reinforce an earlier voice.
		HashSet<string> conflicted = block.Unsure is null
			? []
			: [.. block.Unsure.Select(voice => SpeakerLabels.Raw("them", voice.ToString(CultureInfo.InvariantCulture)))];
		Dictionary<string, string> labels = new(StringComparer.Ordinal);
		List<(string Label, VoicePrint Print)> confirmed = []; // earlier voices the block backs up
		List<(string Label, VoicePrint Print)> fresh = []; // new voices long enough to be numbered
		foreach (string id in labelled.Select(segment => segment.Speaker).OfType<string>().Distinct(StringComparer.Ordinal))
		{
			if (!blockVoices.TryGetValue(id, out VoicePrint? print) || !IsUsable(print)) continue;
			bool backed = !conflicted.Contains(id);
			(string Key, double sim) best = voices.Select(pair => (pair.Key, sim: VoicePrint.Similarity(pair.Value.Vector, print.Vector)))
				.Where(pair => double.IsFinite(pair.sim))
				.OrderByDescending(pair => pair.sim)
				.FirstOrDefault();
			// A voice the block was sure of needs 0.45 similarity to match; an unsure one matches
			// on the lower UnsureVoice bar.
			if (best.Key is not null && best.sim >= (backed ? 0.45 : UnsureVoice))
			{
				labels[id] = best.Key;
				if (backed)
					confirmed.Add((best.Key, print));
			}
			else if ((backed || voices.Count == 0) && print.Seconds >= 4)
				// A voice heard too briefly is too thin to get a number of its own.
				fresh.Add((id, print));
		}
		// Reinforcement waits until every voice has been matched, so averaging one print cannot
		// shift the matches of the others in the same block.
		foreach ((string Label, VoicePrint Print) confirmedVoice in confirmed)
			Hear(confirmedVoice.Label, confirmedVoice.Print);
		foreach ((string Label, VoicePrint Print) newVoice in fresh)
		{
			// Numbers follow the count of voices held, which includes "me" if it is present, so a
			// new label depends on what the map holds.
			string label = SpeakerLabels.Numbered("them", voices.Count);
			labels[newVoice.Label] = label;
			voices.Add(label, newVoice.Print);
		}
		return [.. labelled.Select(segment => segment with
		{
			Speaker = labels.GetValueOrDefault(segment.Speaker, "them"),
		})];

		void Hear(string label, VoicePrint print)
		{
			voices[label] = voices.TryGetValue(label, out VoicePrint? earlier)
				? VoicePrint.Average([earlier, print])
				: print;
		}
	}

	/// <summary>
	/// Settles the unnamed voices of a recording: the most similar raw voices are merged while
	/// they are at least 0.45 alike, the longer speaker keeping its id. Voices that spoke too
	/// little to be a person are attributed to the person they sound most like, and the people
	/// left are numbered afresh.
	/// </summary>
	internal static (IReadOnlyList<TranscriptSegment>, Dictionary<string, VoicePrint>) Settle(
		IReadOnlyList<TranscriptSegment> segments, Dictionary<string, VoicePrint> voices)
	{
		// Ordering by length, then ordinally, puts "them 2" before "them 10", so the earliest
		// numbered voice is the left of any tied pair.
		KeyValuePair<string, VoicePrint>[] heard = [.. voices.Where(pair => pair.Key.StartsWith("them ", StringComparison.Ordinal))
			.OrderBy(pair => pair.Key.Length).ThenBy(pair => pair.Key, StringComparer.Ordinal)];
		List<KeyValuePair<string, VoicePrint>> all = [.. heard];
		Dictionary<string, string> merged = new(StringComparer.Ordinal);
		while (true)
		{
			double best = .45;
			int left = -1, right = -1;
			// Each pass merges only the single most similar pair at or above 0.45, then rescans,
			// since averaging changes the merged print's similarity to the rest.
			for (int first = 0; first < all.Count; first++)
				for (int second = first + 1; second < all.Count; second++)
				{
					double sim = VoicePrint.Similarity(all[first].Value.Vector, all[second].Value.Vector);
					if (sim >= best)
					{
						left = first; right = second; best = sim;
					}
				}
			if (left < 0) break;
			// The longer-spoken voice survives the merge so its id and turns stay as the anchor;
			// the shorter one is folded into it.
			if (all[left].Value.Seconds < all[right].Value.Seconds)
				(left, right) = (right, left);
			merged[all[right].Key] = all[left].Key;
			all[left] = new(all[left].Key, VoicePrint.Average([all[left].Value, all[right].Value]));
			all.RemoveAt(right);
		}
		double allSeconds = all.Sum(pair => pair.Value.Seconds);
		KeyValuePair<string, VoicePrint>[] people = [.. all.Where(pair => VoiceRegroup.IsPerson(pair.Value.Seconds, allSeconds))];
		// With no voice counted as a person there is nobody to fold the small voices into, so the
		// recording is left unchanged.
		if (people.Length == 0) return (segments, voices);
		Dictionary<string, VoicePrint> settled = voices;
		Dictionary<string, string> labels = new(StringComparer.Ordinal);
		// Relabelling happens only when the merge or the person test shrank the set; otherwise the
		// heard labels are kept as they are.
		if (people.Length < heard.Length)
		{
			// Every "them " voice is taken out of the map and the people are added back under
			// fresh numbers, so labels run from 0 without gaps.
			settled = voices.Where(pair => !heard.Contains(pair)).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
			foreach (KeyValuePair<string, VoicePrint> pair in people)
			{
				(string id, VoicePrint person) = pair;
				labels[id] = SpeakerLabels.Numbered("them", labels.Count);
				settled.Add(labels[id], person);
			}
			// A dropped small voice keeps its turns, but attributed to the person it sounds
			// most like, because its own label does not survive.
			foreach ((string id, VoicePrint print) in all.Except(people))
				labels[id] = labels[people.MaxBy(person => VoicePrint.Similarity(person.Value.Vector, print.Vector)).Key];
			// Voices merged above follow the voice they were merged into.
			foreach (string raw in merged.Keys)
			{
				string key = merged[raw];
				while (merged.TryGetValue(key, out string? next)) key = next;
				labels[raw] = labels[key];
			}
		}
		if (people.Length == 1)
			// With a single person, the unattributed "them" is that person.
			labels["them"] = labels.GetValueOrDefault(people[0].Key, people[0].Key);
		if (labels.Count == 0) return (segments, voices);
		return ([.. segments.Select(segment => segment.Speaker is { } id && labels.TryGetValue(id, out string? label)
			? segment with { Speaker = label } : segment)], settled);
	}
}
