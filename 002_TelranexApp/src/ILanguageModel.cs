using System.Threading;
using System.Threading.Tasks;
using Telranex.Core.Processing;

namespace Telranex.App;

// What the application needs from a language model.
public interface ILanguageModel
{
    // Whether the model can be asked at all.
    bool Ready { get; }

    // One system message and one user message in, what the model said back out.
    Task<string> AskAsync(string system, string prompt, CancellationToken cancellationToken);

    // Whether the model answers in the requested shape. False by default, in which case
    // asking in a shape is the same as asking plainly.
    public bool AnswersInShape => false;
    /// <summary>
    /// Default interface member: implementers that don't override this ignore the shape and make
    /// the same call as AskAsync, so callers must not rely on the reply matching the shape unless
    /// AnswersInShape is true.
    /// </summary>
    public Task<string> AskInShapeAsync(string system, string prompt, string shape, CancellationToken cancellationToken) =>
        AskAsync(system, prompt, cancellationToken);

    // How many characters one part of the input may hold.
    public int PartCharacters => SummaryChunker.LocalBudget;
}
