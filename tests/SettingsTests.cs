/*
 * Tests SettingsFile against a config.json in a temporary folder that each test class instance
 * creates and Dispose deletes. The tests write through Update and SetValue and then check both the
 * raw JSON and a second SettingsFile opened on the same path, which reads the file as a later
 * start would. They also check that a file that cannot be parsed is reported and never
 * overwritten, and that a wrongly typed value falls back to its default while its text stays on
 * disk. The last test checks that the interface_language setting drives the static
 * Localized.Current.
 */
using System.Text.Json.Nodes;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;
using Telranex.Core.Settings;
using Xunit;

namespace Telranex.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and cannot see
    /// another test's config.json.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("telranex-settings-").FullName;
    private string ConfigPath => Path.Combine(root, "config.json");

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The file is read and parsed again on every call, so each assertion sees what is on disk at
    /// that moment. Because this helper is named File, the class must write System.IO.File in full.
    /// </summary>
    private JsonNode File() => JsonNode.Parse(System.IO.File.ReadAllText(ConfigPath))!;

    [Fact]
    public void UpdateAndSetValueWriteTheFileThatIsReadBack()
    {
        var settings = new SettingsFile(ConfigPath);
        var changes = 0;
        // Each of the three calls below raises SettingsChanged once, so the count is 3, even
        // though the Update makes two changes in one call.
        settings.SettingsChanged += (_, _) => changes++;

        // SetMonitored with false shows up after reading back as the name present in
        // IgnoreProcesses and absent from CallProcesses.
        settings.Update(s => { s.KeepAudio = false; s.AutoRecord.SetMonitored("Zoom.exe", false); });
        settings.SetValue("summary.language", JsonValue.Create("it"));
        // The dotted key addresses a nested object, so the value lands under auto_record in the
        // JSON.
        settings.SetValue("auto_record.max_duration_minutes", JsonValue.Create(30));

        Assert.Equal(3, changes);
        Assert.Equal("it", (string?)File()["summary"]!["language"]);
        // Only what a change alters is written; the rest keeps its default by being absent.
        Assert.Null(File()["tray_icon"]);
        var read = new SettingsFile(ConfigPath);
        Assert.False(read.Settings.KeepAudio);
        Assert.Contains("Zoom.exe", read.Settings.AutoRecord.IgnoreProcesses);
        Assert.DoesNotContain("Zoom.exe", read.Settings.AutoRecord.CallProcesses);
        Assert.Equal("it", read.Settings.Summary.Language);
        Assert.Equal(30, read.Settings.AutoRecord.MaxDurationMinutes);
        Assert.Empty(read.ConfigProblems);

        // Setting null removes the key from its object instead of writing a JSON null, and a fresh
        // read gives null.
        read.SetValue("summary.language", null);
        Assert.Null(new SettingsFile(ConfigPath).Settings.Summary.Language);
        Assert.False(File()["summary"]!.AsObject().ContainsKey("language"));
    }

    /// <summary>
    /// The three inputs are truncated JSON, a duplicated key and an array at the top level; each
    /// must count as unreadable with exactly one problem.
    /// </summary>
    [Theory]
    [InlineData("{ \"keep_audio\": false,")]
    [InlineData("{ \"keep_audio\": false, \"keep_audio\": false }")]
    [InlineData("[ false ]")]
    public void ABrokenFileIsReportedAndLeftAlone(string content)
    {
        System.IO.File.WriteAllText(ConfigPath, content);
        var settings = new SettingsFile(ConfigPath);

        Assert.True(settings.ConfigUnreadable);
        Assert.Single(settings.ConfigProblems);
        // True is the default, since nothing could be read from the file.
        Assert.True(settings.Settings.KeepAudio);
        // Both write paths refuse with IOException, and the final assertion confirms the bytes on
        // disk are exactly what was written above.
        Assert.Throws<IOException>(() => settings.Update(s => s.KeepAudio = false));
        Assert.Throws<IOException>(() => settings.SetValue("keep_audio", JsonValue.Create(false)));
        Assert.Equal(content, System.IO.File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AWrongTypedValueTakesItsDefaultWithAProblem()
    {
        // The file holds three wrong types: a string for a bool, a number for a bool, and a number
        // where the auto_record object belongs. That gives three problems while the file as a
        // whole stays readable.
        System.IO.File.WriteAllText(ConfigPath,
            """{ "keep_audio": "no", "summary": { "language": "it", "enabled": 3 }, "auto_record": 5 }""");
        var settings = new SettingsFile(ConfigPath);

        Assert.False(settings.ConfigUnreadable);
        Assert.Equal(3, settings.ConfigProblems.Count);
        Assert.Contains(settings.ConfigProblems, problem => problem.Explanation.Contains("summary.enabled"));
        Assert.True(settings.Settings.KeepAudio);
        Assert.True(settings.Settings.Summary.Enabled);
        Assert.Equal("it", settings.Settings.Summary.Language);
        // auto_record was a number, so its whole group takes the defaults, and 60 is the default
        // MinDurationSeconds.
        Assert.Equal(60, settings.Settings.AutoRecord.MinDurationSeconds);

        // Changing another setting keeps the unreadable value for the user to correct.
        settings.Update(s => s.UserName = "Ada");
        Assert.Equal("no", (string?)File()["keep_audio"]);
        Assert.Equal("Ada", new SettingsFile(ConfigPath).Settings.UserName);
        // The problems describe the file as loaded, so an unrelated change leaves the count at 3.
        Assert.Equal(3, settings.ConfigProblems.Count);
    }

    [Fact]
    public void InterfaceLanguageSwitchesTheProgramsText()
    {
        // Localized.Current is static and shared, so the finally block puts English back for every
        // other test.
        try
        {
            var settings = new SettingsFile(ConfigPath);
            settings.SetValue("interface_language", JsonValue.Create("it"));
            // SetValue switches the interface language at once, and the schema's label text
            // follows it.
            Assert.Equal(InterfaceLanguage.Italian, Localized.Current);
            Assert.Equal("Conserva l'audio dopo la trascrizione", SettingsSchema.Find("keep_audio").Label);

            Localized.Current = InterfaceLanguage.English;
            // Only constructing a SettingsFile applies the stored language, overriding the value
            // set by hand on the line above.
            new SettingsFile(ConfigPath);
            Assert.Equal(InterfaceLanguage.Italian, Localized.Current);

            // Clearing the setting returns the interface to English.
            settings.Update(s => s.InterfaceLanguage = null);
            Assert.Equal(InterfaceLanguage.English, Localized.Current);
        }
        finally { Localized.Current = InterfaceLanguage.English; }
    }
}
