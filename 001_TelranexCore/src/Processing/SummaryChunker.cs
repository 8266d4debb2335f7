using System.Text.RegularExpressions;

namespace Telranex.Core.Processing;

/// <summary>Splits a structured transcript for the local curator without letting a citation range and its colon, or the opposite ends of a long pause, be separated between summary parts.</summary>
public static partial class SummaryChunker {
	/// <summary>The local model curator's strict input budget after the flat summary prompt.</summary>
	public const int LocalBudget = 40_000;
	private const int MinimumPauseSeconds = 15;

	/// <param name="text">The transcript to divide.</param>
	/// <param name="maximumCharacters">The local model's accepted text budget (40,000 characters). CJK text is weighted as two characters so the real CJK-tokenising model fits the same caller-supplied capacity while Latin-script behaviour stays unchanged.</param>
	public static IReadOnlyList<string> Split(string text, int maximumCharacters = LocalBudget) {
		ArgumentOutOfRangeException.ThrowIfLessThan(maximumCharacters, 1);
		List<string> chunks = [];
		for (int start = 0, end; start < text.Length; start = end) {
			end = start;
			int weight = 0;
			while (end < text.Length && weight + Weight(text[end]) <= maximumCharacters) weight += Weight(text[end++]);
			// A character heavier than the budget, such as weight 2 against a budget of 1, is
			// taken alone so the loop always advances.
			if (end == start) end++;
			if (end < text.Length) {
				int span = end - start, newline = text.LastIndexOf('\n', end - 1, span);
				// The break is only looked for in the last quarter of the span, for example from
				// start + 30,000 in a 40,000 span, and the part ends after the chosen newline.
				if (newline >= start) end = PauseBreak(text, start + (span * 3 / 4), newline) + 1;
			}
			chunks.Add(text[start..end]);
		}
		// Empty text gives one empty part, not none.
		return chunks.Count == 0 ? [text] : chunks;
	}

	/// <summary>
	/// Every UTF-16 code unit at or above U+0370 counts double, not only CJK.
	/// </summary>
	private static int Weight(char character) => character >= 0x370 ? 2 : 1;

	private static int PauseBreak(string text, int from, int last) {
		// Gaps under 15 seconds keep the newline nearest the budget, and an equal later gap
		// replaces an earlier one. For example, [01:10] followed by [01:40] is a 30-second pause.
		int best = last, longest = MinimumPauseSeconds;
		for (int line = text.IndexOf('\n', Math.Min(from, last)); line >= 0 && line <= last; line = text.IndexOf('\n', line + 1)) {
			int start = text.LastIndexOf('\n', Math.Max(0, line - 1)) + 1;
			if (Seconds(text, start) is not int before || Seconds(text, line + 1) is not int after || after - before < longest) continue;
			longest = after - before;
			best = line;
		}
		return best;
	}

	private static int? Seconds(string text, int lineStart) {
		if (lineStart >= text.Length) return null;
		return LineTime().Match(text, lineStart, Math.Min(24, text.Length - lineStart)) is { Success: true } time ? SummaryCitations.Seconds(time) : null;
	}

	[GeneratedRegex(@"\G\*{0,2}\[(\d{1,3}):(\d\d)(?::(\d\d))?\]")]
	private static partial Regex LineTime();
}
