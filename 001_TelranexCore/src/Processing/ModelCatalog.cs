namespace Telranex.Core.Processing;

/// <summary>A model or helper Telranex downloads as-is.</summary>
/// <param name="Url">Where the file comes from; a specific revision, never a moving branch.</param>
/// <param name="Sha256">How the download proves the bytes are that revision.</param>
/// <param name="Size">The file's size in bytes.</param>
/// <param name="FileName">The file's name under `Models/`.</param>
public sealed record DownloadArtifact(string Url, string Sha256, long Size, string FileName);

/// <summary>The model files Telranex asks for. The downloader and the onboarding estimate read this same list
/// so what the sheet promises and what comes down cannot drift apart.</summary>
public static class ModelCatalog
{
    /// <summary>
    /// IsSummaryModel and Helpers compare exactly, so pass these constants as written; only the
    /// Models lookup ignores case.
    /// </summary>
    public const string Parakeet = "parakeet";
    public const string Summary = "qwen3.5-4b";
    public const string SummaryLarge = "qwen3.5-9b";

    public static bool IsSummaryModel(string model) => model is Summary or SummaryLarge;

    /// <summary>
    /// Only the parakeet model brings helpers. For it, DownloadSizeBytes adds 740,363,168 +
    /// 139,310,336 + 1,241,056 + 26,530,309 = 907,444,869 bytes; a name missing from Models makes
    /// that lookup throw.
    /// </summary>
    public static IReadOnlyList<DownloadArtifact> Helpers(string model) =>
        model == Parakeet ? [SpeakerDiarizer, VoiceDetector, VoicePrint] : [];

    /// <summary>What the model and its helpers come to, for the sheet that asks before any byte of a
    /// multi-gigabyte model arrives.</summary>
    public static long DownloadSizeBytes(string model) =>
        Models[model].Size + Helpers(model).Sum(helper => helper.Size);

    // Helper models, each pinned to a revision in its URL.
    public static DownloadArtifact VoiceDetector { get; } = new(
        "https://huggingface.co/handy-computer/silero-vad-v6.2-gguf/resolve/a9b2d61c20ae4ddf3644edb34969e8185a485448/silero-vad-v6.2-F32.gguf",
        "0d871a800c420fdd5d1b17a3aea4296d1c39608f0ff4a9295eb76457eb1c88e6", 1_241_056L,
        FileName: "silero-vad-v6.2-F32.gguf");
    public static DownloadArtifact VoicePrint { get; } = new(
        "https://huggingface.co/Wespeaker/wespeaker-voxceleb-resnet34-LM/resolve/f0c48c298fd835726c27956a5d617bad7115627e/voxceleb_resnet34_LM.onnx",
        "7bb2f06e9df17cdf1ef14ee8a15ab08ed28e8d0ef5054ee135741560df2ec068", 26_530_309L,
        FileName: "voxceleb_resnet34_LM.onnx");
    /// <summary>
    /// A new revision in a URL needs its Sha256 and Size changed too, since Size feeds the estimate
    /// shown before downloading.
    /// </summary>
    public static DownloadArtifact SpeakerDiarizer { get; } = new(
        "https://huggingface.co/handy-computer/diar_streaming_sortformer_4spk-v2.1-gguf/resolve/60ebab3ef7cae9869be0abcde13360347e96ba03/diar_streaming_sortformer_4spk-v2.1-Q8_0.gguf",
        "a5dacdc650790266c7a362e54e6bf51952015487edaa606c4e11632bc32442a9", 139_310_336L,
        FileName: "diar_streaming_sortformer_4spk-v2.1-Q8_0.gguf");

    /// <summary>The downloadable models by name, pinned to exact revisions and hashes.</summary>
    public static IReadOnlyDictionary<string, DownloadArtifact> Models { get; } = new Dictionary<string, DownloadArtifact>(StringComparer.OrdinalIgnoreCase)
    {
        ["parakeet"] = new(
            "https://huggingface.co/handy-computer/parakeet-ultra-gguf/resolve/a1539be1b849ea7463b88343e5277b373d0c4ea9/parakeet-ultra-Q8_0.gguf",
            "007a59761e9258779f189df396b50d12b83bb5b79e66df4b955c230d2f2a0a59", 740_363_168L,
            "parakeet-ultra-Q8_0.gguf"),
        ["qwen3.5-4b"] = new(
            "https://huggingface.co/unsloth/Qwen3.5-4B-GGUF/resolve/e87f176479d0855a907a41277aca2f8ee7a09523/Qwen3.5-4B-Q4_K_M.gguf",
            "00fe7986ff5f6b463e62455821146049db6f9313603938a70800d1fb69ef11a4", 2_740_937_888L,
            "Qwen3.5-4B-Q4_K_M.gguf"),
        ["qwen3.5-9b"] = new(
            "https://huggingface.co/unsloth/Qwen3.5-9B-GGUF/resolve/3885219b6810b007914f3a7950a8d1b469d598a5/Qwen3.5-9B-Q4_K_M.gguf",
            "03b74727a860a56338e042c4420bb3f04b2fec5734175f4cb9fa853daf52b7e8", 5_680_522_464L,
            "Qwen3.5-9B-Q4_K_M.gguf"),
    };

    /// <summary>Files that earlier builds downloaded and this one no longer uses.</summary>
    public static IReadOnlyList<string> RetiredFiles { get; } =
        ["whisper-large-v3-turbo-Q8_0.gguf", "whisper-large-v3-Q8_0.gguf", "lang-id-voxlingua107-ecapa-Q8_0.gguf"];
}
