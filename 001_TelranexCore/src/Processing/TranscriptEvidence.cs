/*
 * Reduces text to lowercase letters and digits separated by single spaces, so that a phrase
 * reduced the same way can be matched only as whole words.
 */
namespace Telranex.Core.Processing;

using System.Text;

internal static class TranscriptEvidence
{
    internal static string Plain(string text)
    {
        StringBuilder builder = new(text.Length);
        foreach (char character in text)
        {
            if (char.IsLetterOrDigit(character)) builder.Append(char.ToLowerInvariant(character));
            else if (builder.Length > 0 && builder[^1] != ' ') builder.Append(' ');
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Padding both sides stops partial matches: plain "start now" with phrase "art" gives " start
    /// now ", which has no " art ".
    /// </summary>
    internal static bool ContainsWords(string plain, string phrase) =>
        phrase.Length > 0 && (" " + plain + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);
}
