namespace Telranex.App;

/// <summary>The settings pages a missing part of the setup sends the user to, by their ids.</summary>
internal static class StepBanner
{
    internal const string General = "general";
    internal const string Transcription = "transcription";
    internal const string Summaries = "summaries";
}
