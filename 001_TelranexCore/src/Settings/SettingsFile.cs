using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;

namespace Telranex.Core.Settings;

/// <summary>What is wrong with the settings file: a line for a notice, and the whole of it for the settings page.</summary>
public sealed record ConfigProblem(string Headline, string Explanation);

/// <summary>
/// The settings file: one JSON object with the JSON names of <see cref="AppSettings"/>, a dotted
/// key's parts nested as objects. A key that is absent or null takes its default, and so does a
/// value of the wrong type, with a problem to tell of it. A file that can't be read is never written.
/// </summary>
public sealed class SettingsFile
{
    static readonly JsonSerializerOptions Written = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object gate = new();
    readonly string? unreadable;
    JsonObject document = [];

    public SettingsFile(string path)
    {
        Path = path;
        try
        {
            if (File.Exists(path))
                document = JsonNode.Parse(File.ReadAllText(path), documentOptions: new() { AllowDuplicateProperties = false }) as JsonObject
                    ?? throw new JsonException(Localized.T("it holds no JSON object", "non contiene un oggetto JSON"));
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            unreadable = exception.Message;
        }
        Load();
    }

    public string Path { get; }
    public AppSettings Settings { get; private set; } = new();
    public IReadOnlyList<ConfigProblem> ConfigProblems { get; private set; } = [];
    /// <summary>The file is there but can't be read: the defaults are used and the file is left alone.</summary>
    public bool ConfigUnreadable => unreadable is not null;
    public event EventHandler? SettingsChanged;

    /// <summary>Changes the settings through a copy of them; only the values the change alters are written.</summary>
    public void Update(Action<AppSettings> change)
    {
        lock (gate)
        {
            var changed = Read(document, []);
            change(changed);
            var next = (JsonObject)document.DeepClone();
            Merge(next, JsonSerializer.SerializeToNode(Settings)!.AsObject(), JsonSerializer.SerializeToNode(changed)!.AsObject());
            Write(next);
        }
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets the value at a dotted key; null removes the key, which gives the setting its default.</summary>
    public void SetValue(string path, JsonNode? value)
    {
        lock (gate)
        {
            var next = (JsonObject)document.DeepClone();
            var keys = path.Split('.');
            var parent = next;
            foreach (var key in keys[..^1])
            {
                if (parent[key] is not JsonObject child) parent[key] = child = [];
                parent = child;
            }
            if (value is null) parent.Remove(keys[^1]);
            else parent[keys[^1]] = value.DeepClone();
            Write(next);
        }
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    void Write(JsonObject next)
    {
        if (ConfigUnreadable)
            throw new IOException(Localized.T(
                $"{Path} can't be read, so Telranex doesn't change it: correct or remove it first.",
                $"{Path} non è leggibile, quindi Telranex non lo modifica: prima correggilo o rimuovilo."));
        DurableFile.WriteAsync(Path, Encoding.UTF8.GetBytes(next.ToJsonString(Written)), CancellationToken.None).GetAwaiter().GetResult();
        document = next;
        Load();
    }

    void Load()
    {
        var wrong = new List<string>();
        var settings = Read(document, wrong);
        Localized.Current = settings.InterfaceLanguage == "it" ? InterfaceLanguage.Italian : InterfaceLanguage.English;
        var problems = wrong.Select(key => new ConfigProblem(
            Localized.T("A setting in the settings file isn't valid", "Un'impostazione del file delle impostazioni non è valida"),
            Localized.T($"The value of “{key}” in {Path} isn't valid, so its default is used.",
                $"Il valore di “{key}” in {Path} non è valido, quindi si usa quello predefinito."))).ToList();
        if (unreadable is not null)
            problems.Insert(0, new ConfigProblem(
                Localized.T("The settings file can't be read", "Il file delle impostazioni non è leggibile"),
                Localized.T($"{Path} can't be read ({unreadable}). Telranex uses the default settings and leaves the file as it is.",
                    $"{Path} non è leggibile ({unreadable}). Telranex usa le impostazioni predefinite e lascia il file com'è.")));
        ConfigProblems = problems;
        Settings = settings;
    }

    /// <summary>The settings a file's object holds, the keys whose value can't be read listed in <paramref name="wrong"/>.</summary>
    static AppSettings Read(JsonObject document, List<string> wrong)
    {
        var settings = new AppSettings();
        Fill(document, settings, "", wrong);
        return settings;
    }

    static void Fill(JsonObject from, object into, string prefix, List<string> wrong)
    {
        foreach (var property in into.GetType().GetProperties())
        {
            if (property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name is not { } name || from[name] is not { } node) continue;
            try
            {
                if (node is JsonObject inner && property.PropertyType.Namespace == typeof(AppSettings).Namespace)
                    Fill(inner, property.GetValue(into)!, prefix + name + ".", wrong);
                else
                    property.SetValue(into, node.Deserialize(property.PropertyType));
            }
            catch (JsonException)
            {
                wrong.Add(prefix + name);
            }
        }
    }

    /// <summary>Writes into the file's object each value that differs between before and after.</summary>
    static void Merge(JsonObject file, JsonObject before, JsonObject after)
    {
        foreach (var (key, value) in after)
        {
            if (JsonNode.DeepEquals(before[key], value)) continue;
            if (value is JsonObject inner && before[key] is JsonObject old)
            {
                if (file[key] is not JsonObject nested) file[key] = nested = [];
                Merge(nested, old, inner);
            }
            else file[key] = value?.DeepClone();
        }
    }
}
