using System.Text.RegularExpressions;

namespace Telranex.Core.Processing;

/// <summary>This component keeps app-owned summaries auditable by comparing each exact transcript citation with the timestamp at that cited second and removing citations that do not denote spoken text.</summary>
public static partial class SummaryCitations {
	/// <summary>Verify only citations that use the same timestamp forms as the transcript. Summaries without supported citations are intentionally untouched so plain, custom and Session Brief formats do not lose visible text.</summary>
	public static string Verified(string summary, string transcript) {
		HashSet<int> spoken = [];
		// Citations are compared as seconds, so [1:02] and [0:01:02] both match a line at 62
		// seconds.
		foreach (Match line in LineTime().Matches(transcript)) spoken.Add(Seconds(line));
		return spoken.Count == 0
			? summary
			: Citation().Replace(summary, match => spoken.Contains(Seconds(match)) ? match.Value : "");
	}

	/// <summary>
	/// For example, [1:02:03] gives 3723 seconds and [12:05] gives 725.
	/// </summary>
	internal static int Seconds(Match time) => time.Groups[3].Success
		? int.Parse(time.Groups[1].Value) * 3600 + int.Parse(time.Groups[2].Value) * 60 + int.Parse(time.Groups[3].Value)
		: int.Parse(time.Groups[1].Value) * 60 + int.Parse(time.Groups[2].Value);

	[GeneratedRegex(@"(?m)^\*{0,2}\[(\d{1,3}):(\d\d)(?::(\d\d))?\]")]
	private static partial Regex LineTime();

	[GeneratedRegex(@"[ \t]*\[(\d{1,3}):(\d\d)(?::(\d\d))?\]")]
	private static partial Regex Citation();
}
