using NAudio.Wave;
using Telranex.App;
using Telranex.Core.Processing;

namespace Telranex.Tests;

/// <summary>The stand-ins from stubs/, put where the program looks for the real runtimes, and test audio.</summary>
internal static class StandIns
{
    private static string Repository()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Telranex.sln"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>A model manager over folders under root, with neither runtime installed.</summary>
    internal static ModelManager Models(string root)
    {
        var models = new ModelManager(Path.Combine(root, "runtime"), Path.Combine(root, "summary"), Path.Combine(root, "data", "models"));
        Directory.CreateDirectory(models.RuntimeDirectory);
        Directory.CreateDirectory(models.SummaryRuntimeDirectory);
        Directory.CreateDirectory(models.ModelDirectory);
        return models;
    }

    /// <summary>The speech CLI stand-in as transcribe-cli.exe, and a model file.</summary>
    internal static void InstallSpeech(ModelManager models)
    {
        File.CreateSymbolicLink(models.CliPath, Path.Combine(Repository(), "stubs", "transcribe-cli"));
        File.WriteAllText(models.ModelPath(ModelCatalog.Parakeet), "weights");
    }

    /// <summary>The model server stand-in, started as llama-server.exe, and the small model's file.</summary>
    internal static void InstallSummary(ModelManager models)
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var server = Path.Combine(Repository(), "stubs", "llama-server", "bin", configuration, "net10.0", "llama-server.dll");
        File.WriteAllText(models.SummaryServerPath, $"#!/bin/sh\nexec dotnet \"{server}\" \"$@\"\n");
        File.SetUnixFileMode(models.SummaryServerPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(models.ModelPath("qwen3.5-4b"), "weights");
    }

    /// <summary>A 16-bit WAV with a sine burst (start s, end s, Hz) per entry; each channel at its own amplitude.</summary>
    internal static string Wav(string path, int rate, double seconds, (double From, double To, double Hz)[] bursts, params float[] amplitudes)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, amplitudes.Length));
        for (var index = 0; index < (int)(seconds * rate); index++)
        {
            var time = (double)index / rate;
            var sound = bursts.Where(burst => time >= burst.From && time < burst.To)
                .Sum(burst => Math.Sin(2 * Math.PI * burst.Hz * time));
            foreach (var amplitude in amplitudes) writer.WriteSample((float)(sound * amplitude));
        }
        return path;
    }
}
