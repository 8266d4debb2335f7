using System.Text.RegularExpressions;

namespace Telranex;

/// <summary>
/// Source-generated regex patterns for high-performance text processing.
/// </summary>
public static partial class Patterns
{
    /// <summary>
    /// Matches numbers not preceded/followed by letters.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d])\d+(?:[.,]\d+)*(?![\p{L}\d])")]
    public static partial Regex NumberPattern();
    
    /// <summary>
    /// Sentence boundary pattern.
    /// Matches whitespace after sentence-ending punctuation (.!?) only.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")]
    public static partial Regex SentenceEndingPattern();
    
    /// <summary>
    /// Separator pattern matching runs of characters that are neither letters nor numbers.
    /// </summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    public static partial Regex NonLettersNumbersPattern();
    
    /// <summary>
    /// Simple whitespace pattern for tokenization.
    /// </summary>
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    public static partial Regex WhitespacePattern();
    
    /// <summary>
    /// A whole word that is only a filler sound (hmm, uh, eh, mhm).
    /// </summary>
    [GeneratedRegex(@"^(?:h*m+h*m*|u+h*m*|e+h+m*|a+h+a*|o+h+|h+u+h+|h+m+|e{3,}|a{3,}|o{3,}|u{2,}|m+h+m+)$")]
    public static partial Regex FillerSoundPattern();
    
    /// <summary>
    /// Windows reserved names pattern for file names.
    /// </summary>
    [GeneratedRegex(@"^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$", 
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    public static partial Regex WindowsReservedPattern();
    
    /// <summary>
    /// Windows invalid characters pattern for file names.
    /// </summary>
    [GeneratedRegex(@"[<>:""/\\|?*\x00-\x1F]", RegexOptions.CultureInvariant)]
    public static partial Regex WindowsInvalidCharsPattern();
}
