using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Processing;

namespace Telranex.App;

/// <summary>What a language model answered.</summary>
public sealed record LanguageModelAnswer(string Text);

/// <summary>
/// The program's only way to its language model. Each request names its purpose, and a purpose
/// the settings turn off is refused before the model is asked.
/// </summary>
public sealed class LanguageModels(ILanguageModel model, Func<AppSettings> settings)
{
    public int PartCharacters => model.PartCharacters;

    public bool AnswersInShape => model.AnswersInShape;

    /// <summary>Asks the model; with a shape (a JSON schema) the answer is held to it where the model can.</summary>
    public async Task<LanguageModelAnswer> AskAsync(EgressPurpose purpose, string system, string prompt,
        CancellationToken cancellationToken, string? shape = null)
    {
        if (!LanguagePasses.Enabled(purpose, settings()))
            throw new ProcessingFailure(FailureKind.Permanent, purpose == EgressPurpose.Summary
                ? Localized.T("Summaries are turned off in the settings.", "I riassunti sono disattivati nelle impostazioni.")
                : Localized.T("Speaker naming is turned off in the settings.", "Il riconoscimento dei nomi è disattivato nelle impostazioni."));
        var text = shape is not null && model.AnswersInShape
            ? await model.AskInShapeAsync(system, prompt, shape, cancellationToken).ConfigureAwait(false)
            : await model.AskAsync(system, prompt, cancellationToken).ConfigureAwait(false);
        return new LanguageModelAnswer(text);
    }
}
