/*
 * Describes the settings for the settings pages: each record pairs a dotted key with a title, help
 * text and, for some entries, the wording shown when the value is empty. The keys follow the
 * snake_case JSON names of the settings file, and a dot steps into a nested section, as in
 * "auto_record.min_duration_seconds". Both lists are getters that build a new list on every read.
 * Each read therefore calls Localized.T again and takes the wording of the interface language set
 * at that moment, so a change of language shows up on the next read without any refresh. Entries
 * is public and lists the rows of the advanced page. FormEntries is private and is reached only
 * through Find.
 */
using Telranex.Core.Localization;

namespace Telranex.Core.Configuration;

/// <summary>
/// A setting as the settings pages show it: its dotted key in the settings file, its title, what
/// it does, and what an empty value is shown as.
/// </summary>
public sealed record SettingEntry(string Path, string Label, string Help, string DescribedAs = "");

/// <summary>The settings the pages describe, worded in the interface language of the moment.</summary>
public static class SettingsSchema
{
    /// <summary>The settings that have a row of their own on the advanced page.</summary>
    public static IReadOnlyList<SettingEntry> Entries =>
    [
        new("interface_language", Localized.T("Interface language", "Lingua dell'interfaccia"),
            Localized.T("The language of Telranex's own text: en for English, it for Italian.", "La lingua dei testi di Telranex: en per l'inglese, it per l'italiano."),
            Localized.T("English", "Inglese")),
        new("transcript_echo_filter", Localized.T("Remove echo from the transcript", "Togli l'eco dalla trascrizione"),
            Localized.T("Leaves out what the microphone picks up from the speakers, so the others aren't transcribed twice.", "Esclude ciò che il microfono riprende dagli altoparlanti, così gli altri non vengono trascritti due volte.")),
        new("auto_record.min_duration_seconds", Localized.T("Shortest automatic recording (seconds)", "Registrazione automatica più breve (secondi)"),
            Localized.T("An automatic recording shorter than this is not kept.", "Una registrazione automatica più breve non viene conservata.")),
        new("auto_record.max_duration_minutes", Localized.T("Longest automatic recording (minutes)", "Registrazione automatica più lunga (minuti)"),
            Localized.T("An automatic recording stops after this long.", "Una registrazione automatica si ferma dopo questo tempo.")),
        new("speaker_names.enabled", Localized.T("Name the speakers", "Dai un nome ai partecipanti"),
            Localized.T("Finds who is speaking from introductions and known voices.", "Riconosce chi parla dalle presentazioni e dalle voci note.")),
        new("user_name", Localized.T("Your name", "Il tuo nome"),
            Localized.T("Given to the voice from your microphone.", "Dato alla voce del tuo microfono."),
            Localized.T("Not set", "Non impostato")),
        new("summary.template", Localized.T("Summary template", "Modello del riassunto"),
            Localized.T("Markdown naming the sections every summary has.", "Markdown con le sezioni che ogni riassunto deve avere."),
            Localized.T("The standard template", "Il modello standard")),
        new("check_for_updates", Localized.T("Check for updates", "Cerca aggiornamenti"),
            Localized.T("Looks for a new version of Telranex and offers it.", "Cerca una nuova versione di Telranex e la propone.")),
        new("analytics", Localized.T("Send usage statistics", "Invia statistiche d'uso"),
            Localized.T("Feature usage with a random installation identifier; no meeting content.", "Uso delle funzioni con un identificativo casuale dell'installazione; nessun contenuto delle riunioni.")),
    ];

    /// <summary>The settings the setup form shows with controls of its own.</summary>
    static IReadOnlyList<SettingEntry> FormEntries =>
    [
        new("recordings_dir", Localized.T("Recordings folder", "Cartella delle registrazioni"),
            Localized.T("Each meeting gets a folder here with its audio, transcript and summary.", "Ogni riunione ha qui una cartella con audio, trascrizione e riassunto.")),
        new("keep_audio", Localized.T("Keep the audio after transcribing", "Conserva l'audio dopo la trascrizione"),
            Localized.T("Otherwise the audio is deleted once the meeting is processed.", "Altrimenti l'audio viene eliminato quando la riunione è elaborata.")),
        new("summary.language", Localized.T("Summaries are written in", "I riassunti sono scritti in"),
            Localized.T("Whatever language the meeting was held in.", "In qualunque lingua si sia svolta la riunione."),
            Localized.T("The meeting's language", "La lingua della riunione")),
        new("auto_record.apps", Localized.T("Apps that start a recording", "App che avviano una registrazione"),
            Localized.T("A recording starts when one of these apps uses the microphone.", "La registrazione parte quando una di queste app usa il microfono.")),
    ];

    /// <summary>
    /// Searches the advanced entries first and then the form entries, and returns the first entry
    /// whose Path matches the key with a case-sensitive ordinal comparison. The getters rebuild the
    /// lists, so each call constructs all thirteen entries in the current language. A key in
    /// neither list makes First throw InvalidOperationException, so callers must pass one of the
    /// keys written here. For example, Find("summary.language") returns the form entry whose
    /// DescribedAs is "The meeting's language" while the interface is English, and "La lingua della
    /// riunione" while it is Italian.
    /// </summary>
    public static SettingEntry Find(string path) => Entries.Concat(FormEntries).First(entry => entry.Path == path);
}
