using System.Text.RegularExpressions;

/// <summary>Validates a proposed diariser-to-person identity before it is written.</summary>
namespace Telranex.Core.Processing;

/// <summary>This validator is shared because an unchecked model-suggested speaker name would let unsupported biometric identity claims enter the vault and this must let the local curation correct a transcript without trusting those suggestions.</summary>
public static class SpeakerNameValidator {
    /// <summary>Accept only a high-confidence identity whose supporting quote is multi-word and appears as written in the speaker's transcript. Names and surrounding conversational context are intentionally not checked orthography-sensitively.</summary>
    public static bool Accept(string confidence, string quote, string transcript) {
        // The quote needs at least two whitespace-separated words, so a lone matching token such
        // as a bare name cannot support the identity.
        return confidence.Equals("high", StringComparison.OrdinalIgnoreCase) && quote.Split((string[]?)null, StringSplitOptions.RemoveEmptyEntries).Length >= 2 && TranscriptEvidence.ContainsWords(TranscriptEvidence.Plain(transcript), TranscriptEvidence.Plain(quote));
    }

    /// <summary>Accept a suggestion either because the runtime utterance is first-person self-identification or because another conversation turn addresses the named recurring person and the immediately next runtime utterance belongs to a different diariser speaker. This intentionally avoids embedding name orthography so Whisper tatuzation, Italian-name homophones, and typographic apostrophes do not poison otherwise useful identities.</summary>
    public static bool Accept(string confidence, string quote, string transcript, string speaker, string name) {
        string spokenName = TranscriptEvidence.Plain(name), evidence = TranscriptEvidence.Plain(quote);
        // The name must be at least two characters after Plain and must appear as words inside the
        // quote, so the quote itself carries the name.
        if (!confidence.Equals("high", StringComparison.OrdinalIgnoreCase) || !evidence.Contains(' ') || spokenName.Length < 2 || !TranscriptEvidence.ContainsWords(evidence, spokenName)) return false;
        string[] lines = transcript.Split('\n');
        HashSet<string> signers = new(StringComparer.Ordinal);
        for (int index = 0; index < lines.Length; index++) {
            int separator = lines[index].IndexOf(": ", StringComparison.Ordinal);
            // Lines with no label before ": ", including a colon at position zero, are not treated
            // as utterances.
            if (separator <= 0) continue;
            string utterance = lines[index][(separator + 2)..], plain = TranscriptEvidence.Plain(utterance);
            // Only lines whose utterance contains the whole quote can attribute the identity.
            if (!TranscriptEvidence.ContainsWords(plain, evidence)) continue;
            string label = lines[index][..separator];
            if (IntroducesThemselves(plain, spokenName)) signers.Add(label);
            else if (Addresses(utterance, name.Trim()) && index + 1 < lines.Length) {
                int next = lines[index + 1].IndexOf(": ", StringComparison.Ordinal);
                if (next > 0 && lines[index + 1][..next] != label) signers.Add(lines[index + 1][..next]);
            }
        }
        // Exactly one distinct label must be supported, so a quote that points to two speakers is
        // rejected even when one of them is the requested speaker.
        return signers.Count == 1 && signers.Contains(speaker);
    }

    private static bool IntroducesThemselves(string plain, string name) => Regex.IsMatch(plain, @"\b(mi chiamo|sono|il mio nome è|qui è|parla|my name is|i m|i am|this is|it s) " + Regex.Escape(name) + @"\b");
    /// <summary>Detect an addressed identity as a deliberately limited opening call sign rather than any mention or possessive form, so reported speech and phrases such as a person's name stay out of a local curation index.</summary>
    internal static bool Addresses(string utterance, string name) {
        string plainUtterance = TranscriptEvidence.Plain(utterance), plainName = TranscriptEvidence.Plain(name);
        // There are three addressing forms: the whole utterance is the name, the name opens a
        // sentence followed by a comma, "!" or "?", or a greeting or hand-over phrase comes
        // directly before it.
        return plainUtterance == plainName || Regex.IsMatch(utterance, @"(?:^|[.!?]\s*)" + Regex.Escape(name) + @"\s*[,!?]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) || Regex.IsMatch(plainUtterance, @"\b(grazie|ciao|buongiorno|buonasera|prego|vai|parola (?:a|al nostro|alla nostra)|hi|hello|hey|thanks|thank you|over to you) " + Regex.Escape(plainName) + @"\b");
    }
}
