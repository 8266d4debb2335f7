using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>
/// The advanced settings page: one row per setting the schema lists for it and the filter lets
/// through, each with the control its value asks for — a switch for yes or no, a box for a number
/// or a text — written through the runtime as it is changed. Release hands the rows to another
/// page; Detach stops following the settings.
/// </summary>
internal sealed class AdvancedSettings : StackPanel
{
    private readonly TelranexRuntime runtime;
    private readonly List<(SettingEntry Entry, FrameworkElement Row, Action<JsonNode?> Show)> rows = [];

    internal AdvancedSettings(TelranexRuntime runtime, Func<SettingEntry, bool> filter)
    {
        this.runtime = runtime;
        foreach (var entry in SettingsSchema.Entries.Where(filter))
            rows.Add(RowFor(entry));
        Children.Add(Ui.Cards([.. rows.Select(row => row.Row)]));
        runtime.SettingsChanged += OnSettingsChanged;
        Refresh();
    }

    internal IEnumerable<(SettingEntry Entry, FrameworkElement Row)> Rows => rows.Select(row => (row.Entry, row.Row));

    /// <summary>Takes the rows out of this page, so another page can place them.</summary>
    internal void Release()
    {
        foreach (var (_, row, _) in rows)
            if (row.Parent is Panel parent) parent.Children.Remove(row);
        Children.Clear();
    }

    internal void Detach() => runtime.SettingsChanged -= OnSettingsChanged;

    /// <remarks>The runtime may say so off the UI thread.</remarks>
    private void OnSettingsChanged(object? sender, EventArgs args) => Dispatcher.InvokeAsync(Refresh);

    private void Refresh()
    {
        var values = JsonSerializer.SerializeToNode(runtime.Settings);
        foreach (var (entry, _, show) in rows) show(ValueAt(values, entry.Path));
    }

    /// <summary>The value under a dotted path of the settings file, such as "auto_record.min_duration_seconds".</summary>
    private static JsonNode? ValueAt(JsonNode? values, string path) =>
        path.Split('.').Aggregate(values, (node, key) => node is JsonObject fields ? fields[key] : null);

    private (SettingEntry, FrameworkElement, Action<JsonNode?>) RowFor(SettingEntry entry)
    {
        var title = Ui.Title(entry.Label);
        var detail = string.IsNullOrEmpty(entry.Help) ? null : Ui.Detail(entry.Help);
        var kind = ValueAt(JsonSerializer.SerializeToNode(runtime.Settings), entry.Path)?.GetValueKind();
        if (kind is JsonValueKind.True or JsonValueKind.False)
        {
            var toggle = Ui.Switch(entry.Label);
            toggle.Click += (_, _) => Save(toggle, entry.Path, JsonValue.Create(toggle.IsChecked == true));
            return (entry, Ui.Row(toggle, title, detail), value => toggle.IsChecked = value?.GetValueKind() == JsonValueKind.True);
        }

        var number = kind == JsonValueKind.Number;
        var box = new TextBox { Width = number ? 90 : 220, MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
        System.Windows.Automation.AutomationProperties.SetName(box, entry.Label);
        // An empty box stands for no value, which the schema describes.
        box.ToolTip = string.IsNullOrEmpty(entry.DescribedAs) ? null : entry.DescribedAs;
        var shown = "";
        void Commit()
        {
            var text = box.Text.Trim();
            if (text == shown) return;
            JsonNode? value = text.Length == 0 ? null
                : !number ? JsonValue.Create(text)
                : double.TryParse(text, NumberStyles.Float, Localized.Culture, out var parsed) ? JsonValue.Create(parsed)
                : null;
            // Words where a number belongs are not saved; the box shows the setting again.
            if (number && text.Length > 0 && value is null) box.Text = shown;
            else Save(box, entry.Path, value);
        }
        box.LostKeyboardFocus += (_, _) => Commit();
        box.KeyDown += (_, args) => { if (args.Key == Key.Enter) Commit(); };
        return (entry, Ui.Row(null, title, detail, box), value =>
        {
            shown = value?.GetValueKind() switch
            {
                null or JsonValueKind.Null => "",
                JsonValueKind.String => value!.GetValue<string>(),
                JsonValueKind.Number => value!.GetValue<double>().ToString(Localized.Culture),
                _ => value!.ToJsonString(),
            };
            // The value being written stays as it is.
            if (!box.IsKeyboardFocusWithin) box.Text = shown;
        });
    }

    private void Save(FrameworkElement control, string path, JsonNode? value)
    {
        // A refused change puts the rows back to what the settings hold.
        if (!Ui.TryUpdate(Ui.OwnerOf(control), () => runtime.SetValue(path, value))) Refresh();
    }
}
