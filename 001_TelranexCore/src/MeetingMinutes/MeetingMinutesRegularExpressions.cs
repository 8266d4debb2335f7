/*
 * Compile-time generated regular expressions for spotting times and Italian or English promise
 * phrases in meeting text.
 */
using System.Text.RegularExpressions;

namespace Telranex.Core.MeetingMinutes;

internal static partial class MeetingMinutesRegularExpressions
{
    /// <summary>
    /// Unanchored, so it finds times anywhere, such as "7:05" or "102:30:15".
    /// </summary>
    [GeneratedRegex(@"\d{1,3}:\d\d(?::\d\d)?")]
    public static partial Regex TimestampRegex();

    /// <summary>
    /// Must start the line; up to two leading asterisks are allowed, and group 1 captures the bare
    /// time, so "**[12:30]" yields "12:30".
    /// </summary>
    [GeneratedRegex(@"^\*{0,2}\[(\d{1,3}:\d\d(?::\d\d)?)\]")]
    public static partial Regex TimestampBracketRegex();

    [GeneratedRegex(
        @"\b(?:"
        + @"non mancher(?:ò|emo)(?:\s+\p{L}+){0,2}\s+di|"
        + @"(?:mi impegno|ci impegniamo)\s+(?:a|ad)|"
        + @"(?:ti|vi|le|gli)\s+(?:manderò|manderemo|invierò|invieremo|spedirò|spediremo|scriverò|scriveremo|consegnerò|consegneremo)|"
        + @"(?:i|we)(?:['’]ll|\s+(?:will|shall|promise to|commit to))\s+(?:send|email|call|deliver|share|submit|prepare|provide|follow up)"
        + @")\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial Regex CommitPromiseRegex();
}
