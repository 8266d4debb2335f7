namespace Telranex.App;

/// <summary>Days left in the trial and whether its verification failed.</summary>
internal readonly record struct TrialStatus(int DaysRemaining, TrialVerificationFailure Failure = TrialVerificationFailure.None)
{
    public bool VerificationFailed => Failure != default;

    /// <summary>
    /// Zero or negative days blocks running, whatever the verification says.
    /// </summary>
    public bool CanRun => DaysRemaining > 0 && !VerificationFailed;
}

/// <summary>Why the trial could not be verified: its stores are unreadable or inconsistent, or
/// they are busy for now.</summary>
internal enum TrialVerificationFailure { None, InvalidState, TemporaryAccess }
