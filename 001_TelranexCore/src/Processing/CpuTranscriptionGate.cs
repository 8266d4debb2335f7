namespace Telranex.Core.Processing;

/// <summary>Admits one batch transcription onto the CPU at a time. Each
/// decoder already spreads its matrix work over every core, so two of them
/// running together share the same cores and both finish later; holding the
/// next one back until the first is done means each still gets the whole
/// machine and the pair takes the same time as the two would have alone.</summary>
public sealed class CpuTranscriptionGate
{
    /// <summary>
    /// One slot, so at most one lease is held at a time.
    /// </summary>
    readonly SemaphoreSlim slot = new(1);

    /// <summary>Waits until no other batch transcription is running.</summary>
    public async Task<IDisposable> EnterBatchAsync(CancellationToken token)
    {
        // If the token is cancelled while waiting, this throws and no slot is taken.
        await slot.WaitAsync(token).ConfigureAwait(false);
        return new Lease(slot);
    }

    sealed class Lease(SemaphoreSlim slot) : IDisposable
    {
        SemaphoreSlim? held = slot;

        /// <summary>
        /// The exchange makes Dispose idempotent; a second call releases nothing, so a double
        /// dispose cannot admit two transcriptions.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref held, null)?.Release();
    }
}
