/*
 * Builds a two-column settings panel: a navigation list on the left, and on the right a scrolling
 * card that holds one StackPanel per page, of which only the selected one is visible. Pages are
 * assembled from sections of a SetupForm and from AdvancedSettings rows. Each row is taken out by
 * its path, and any rows left over fill the last section of the advanced page. Two banners above
 * the pages list the runtime's config problems and the parts the form still reports as
 * outstanding, and a dot on each nav entry marks the pages those parts need. An optional
 * subscription view replaces the page content until a page is shown again or the view is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Telranex.Core.Configuration;
using Telranex.Core.Localization;

namespace Telranex.App;

/// <summary>The settings of Telranex, shown in the window itself instead of the usual list of pages: the same controls the setup uses, plus the
/// configuration file and the advanced settings, with the page of pages on one side and only one page to read at a time.</summary>
internal sealed class SettingsView : UserControl, IDisposable
{
    private readonly TelranexRuntime runtime;
    private readonly SetupForm form;
    private readonly AdvancedSettings advanced;
    /// <summary>
    /// Pages in the order BuildPages adds them, which is also the order of the nav items.
    /// </summary>
    private readonly List<Page> pages = [];
    private readonly ListBox nav = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly StackPanel content = new();
    private readonly ScrollViewer scroll;
    private readonly Border problemBanner;
    private readonly TextBlock problemText;
    private readonly Border missingBanner;
    private readonly TextBlock missingText;
    private readonly Button missingAction;
    /// <summary>
    /// Starts as "general", the first page added, so it matches the item selected at index 0 in
    /// BuildPages.
    /// </summary>
    private string current = "general";
    /// <summary>
    /// Kept so the Activated handler can be removed from the same window it was attached to.
    /// </summary>
    private Window? visibleOwner;
    /// <summary>
    /// Non-null while the subscription view replaces the page panels; ShowContent hides every page
    /// while it is set.
    /// </summary>
    private SubscriptionView? subscription;

    /// <summary>
    /// Raised after the subscription view is opened or closed.
    /// </summary>
    public event EventHandler? SubscriptionPageChanged;
    public bool IsManagingSubscription => subscription != null;

    /// <param name="billingAccess">Provided only while the trial is in effect, when the app has its own account to sign in to.</param>
    public SettingsView(TelranexRuntime runtime, SubscriptionAccess? billingAccess = null)
    {
        this.runtime = runtime;
        form = new SetupForm(runtime, showsConfigProblems: false, inWizard: false);
        form.Release();
        // A compact settings page has no place for analytics, which the switch above it already controls.
        advanced = new AdvancedSettings(runtime, entry => entry.Path != "analytics");
        advanced.Release();

        (problemBanner, problemText, var editConfig) = Ui.Banner(Ui.Tone.Critical);
        editConfig.Content = Localized.T("Show the file", "Mostra il file");
        editConfig.Click += (_, _) => RevealConfig();
        problemBanner.Margin = new Thickness(0, 0, 0, 16);

        (missingBanner, missingText, missingAction) = Ui.Banner(Ui.Tone.Warning, action: true);
        missingBanner.Margin = new Thickness(0, 0, 0, 16);

        // Needs the form and the advanced rows created above; it fills nav and content, which
        // ShowProblems and ShowContent read at the end of the constructor.
        BuildPages(billingAccess);

        nav.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ListRow");
        // With LastChildFill off, items docked Top stack from the top, and the advanced item
        // docked Bottom sits at the foot of the list instead of stretching.
        FrameworkElementFactory navItems = new(typeof(DockPanel));
        navItems.SetValue(DockPanel.LastChildFillProperty, false);
        nav.ItemsPanel = new ItemsPanelTemplate(navItems);
        nav.SelectionChanged += (_, _) =>
        {
            // ShowPage sets current before it selects the item, so the SelectionChanged raised by
            // its own selection finds id equal to current and does not recurse.
            if (nav.SelectedItem is ListBoxItem item && item.Tag is string id && id != current) ShowPage(id);
        };
        nav.Margin = new Thickness(11, 12, 11, 14);

        DockPanel navPanel = new();
        navPanel.Children.Add(nav);
        Border navPane = new() { Child = navPanel, BorderThickness = new Thickness(0, 0, 1, 0) };
        navPane.SetResourceReference(Border.BackgroundProperty, "TelranexSidebar");
        navPane.SetResourceReference(Border.BorderBrushProperty, "TelranexStroke");

        StackPanel body = new()
        {
            Margin = new Thickness(32, 24, 32, 28),
            MaxWidth = 850,
        };
        body.Children.Add(problemBanner);
        body.Children.Add(missingBanner);
        body.Children.Add(content);
        scroll = Ui.Scroll(body);
        // The page fills its column and centres its own contents, whatever width the window gives it.
        scroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;

        Border card = new();
        card.SetResourceReference(Border.BackgroundProperty, "TelranexCard");
        card.Child = scroll;

        Grid grid = new();
        // The nav takes 22 of 100 star units, clamped to 154–220. At 800 px that is 176 px, while
        // at 1200 px it is 264 px and is clamped to 220.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22, GridUnitType.Star), MinWidth = 154, MaxWidth = 220 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78, GridUnitType.Star) });
        grid.Children.Add(navPane);
        Grid.SetColumn(card, 1);
        grid.Children.Add(card);
        Content = grid;

        // These three subscriptions are undone in Dispose, which must be called to release them.
        runtime.SettingsChanged += OnSettingsChanged;
        form.StateChanged += OnFormChanged;
        IsVisibleChanged += OnVisibilityChanged;
        // Sets the initial banners and nav dots, then shows only the general page.
        ShowProblems();
        ShowContent();
    }

    public void Dispose()
    {
        IsVisibleChanged -= OnVisibilityChanged;
        // If the subscription view is open, this disposes it and raises SubscriptionPageChanged.
        CloseSubscription();
        if (visibleOwner != null) visibleOwner.Activated -= OnOwnerActivated;
        visibleOwner = null;
        runtime.SettingsChanged -= OnSettingsChanged;
        form.StateChanged -= OnFormChanged;
        form.Detach();
        advanced.Detach();
    }

    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the view while the subscription view is open returns to the general page, which
        // closes it, so it is not still open the next time the view is shown.
        if (!IsVisible && subscription != null) ShowPage("general");
        // The Activated handler moves to whichever window now holds the view, or to none when the
        // view is hidden.
        if (visibleOwner != null) visibleOwner.Activated -= OnOwnerActivated;
        visibleOwner = IsVisible ? Window.GetWindow(this) : null;
        if (visibleOwner == null) return;

        visibleOwner.Activated += OnOwnerActivated;
        runtime.TrackSettingsOpened();
        // Refreshes the form immediately when the view becomes visible, without waiting for the
        // window's next activation.
        OnOwnerActivated(visibleOwner, EventArgs.Empty);
    }

    private void OnOwnerActivated(object sender, EventArgs e) => form.Refresh();

    private void BuildPages(SubscriptionAccess? billingAccess)
    {
        // ToDictionary throws if two rows share a path. Take removes each row it returns, so each
        // row is placed once, and a path that is absent (such as the filtered-out analytics)
        // throws KeyNotFoundException.
        var rows = advanced.Rows.ToDictionary(row => row.Entry.Path, row => row.Row);
        FrameworkElement Take(string path)
        {
            var row = rows[path];
            rows.Remove(path);
            return row;
        }

        // The form's own section title is hidden; the page title stands for it.
        FrameworkElement ContentOf(FrameworkElement section)
        {
            // Only a StackPanel whose first child is a TextBlock has that title collapsed; any
            // other section is returned unchanged.
            if (section is StackPanel panel && panel.Children.Count > 0 && panel.Children[0] is TextBlock title) title.Visibility = Visibility.Collapsed;
            return section;
        }

        FrameworkElement[] generalUnits =
        [
            Ui.Section(Localized.T("Recordings folder", "Cartella delle registrazioni"), Ui.Box(form.RecordingsFolderRow)),
            Ui.Box(Take("interface_language")),
            form.PresenceSection,
            form.AccessSection,
        ];
        // The billing card is appended only when the trial is enabled and access was passed in.
        if (TrialAccess.Enabled && billingAccess != null) generalUnits = [.. generalUnits, BillingCard(billingAccess)];
        Add("general", Localized.T("General", "Generale"), generalUnits);
        var minimumDuration = Ui.Box(Take("auto_record.min_duration_seconds"));
        var maximumDuration = Ui.Box(Take("auto_record.max_duration_minutes"));
        minimumDuration.Margin = new Thickness(0, 0, 5, 0);
        maximumDuration.Margin = new Thickness(5, 0, 0, 0);
        Add("recording", Localized.T("Recording", "Registrazione"),
            new UniformGrid
            {
                Rows = 1,
                Columns = 2,
                Children =
                {
                    minimumDuration,
                    maximumDuration,
                },
            },
            Ui.Section(Localized.T("Automatic recording", "Registrazione automatica"), form.AutoRecordSection),
            Ui.Section(Localized.T("Audio", "Audio"), Ui.Box(Take("transcript_echo_filter"))));
        Add("transcription", Localized.T("Transcription", "Trascrizione"),
            ContentOf(form.TranscriptionSection),
            Ui.Section(Localized.T("Speakers", "Partecipanti"), Ui.Cards(Take("speaker_names.enabled"), Take("user_name"))));
        Add("summaries", Localized.T("Summaries", "Riassunti"), form.SummariesSection, form.SummaryLanguageCard);
        // This row is not taken, so it stays in rows and ends up in the advanced page's last
        // section, with the padding set here.
        rows["summary.template"].Margin = new Thickness(16, 12, 16, 12);
        var updates = Ui.Section(Localized.T("Updates", "Aggiornamenti"), Ui.Box(Take("check_for_updates")));
        // The section is still added under store distribution, but it stays collapsed.
        if (TelranexRuntime.StoreDistribution) updates.Visibility = Visibility.Collapsed;
        Add("advanced", Localized.T("Advanced", "Avanzate"),
            Ui.Section(Localized.T("Recording audio", "Audio delle registrazioni"), Ui.Box(form.KeepAudioRow)),
            updates,
            Ui.Section(Localized.T("Configuration", "Configurazione"), ConfigurationCards()),
            Ui.Section(Localized.T("Summaries and automation", "Riassunti e automazione"), Ui.Cards([.. rows.Values])));

        // The advanced page stays at the bottom of the list.
        foreach (var page in pages)
        {
            ListBoxItem item = new() { Tag = page.Id, Content = NavLabel(page) };
            DockPanel.SetDock(item, page.Id == "advanced" ? Dock.Bottom : Dock.Top);
            nav.Items.Add(item);
        }
        // Runs before the constructor attaches the SelectionChanged handler, so it does not call
        // ShowPage.
        nav.SelectedIndex = 0;
    }

    private void Add(string id, string title, params FrameworkElement[] units)
    {
        StackPanel panel = new();
        for (int i = 0; i < units.Length; i++)
        {
            // Overwrites each unit's own margin. Every unit gets 16 below it except the last,
            // which gets 0.
            units[i].Margin = new Thickness(0, 0, 0, i == units.Length - 1 ? 0 : 16);
            panel.Children.Add(units[i]);
        }
        pages.Add(new Page(id, title, panel));
        // Every page panel stays in content, and ShowContent only switches their visibility.
        content.Children.Add(panel);
    }

    private StackPanel ConfigurationCards() => Ui.Cards(
        Ui.Row(
            null,
            Ui.Title(Localized.T("Configuration file", "File di configurazione")),
            Ui.Detail(Localized.T("All these settings in one text file.", "Tutte queste impostazioni in un file di testo.")),
            Ui.Styled(Localized.T("Show the file", "Mostra il file"), "QuietButton", RevealConfig)),
        Ui.Row(
            null,
            Ui.Title(Localized.T("First-run setup", "Configurazione iniziale")),
            Ui.Detail(Localized.T("Go through the permissions and choices of the first start again.", "Ripeti i permessi e le scelte del primo avvio.")),
            Ui.Styled(Localized.T("Open", "Apri"), "QuietButton", App.ShowSetup)),
        Ui.Row(
            null,
            Ui.Title(Localized.T("About Telranex", "Informazioni su Telranex")),
            null,
            Ui.Styled(Localized.T("Open", "Apri"), "QuietButton", App.ShowAbout)));

    /// <summary>The trial's own page in the window: the status and whatever billing the state still offers, shown here instead of a window
    /// for the very same actions. Clicked, it builds and shows that window's content.</summary>
    private Border BillingCard(SubscriptionAccess access) => Ui.Box(Ui.Row(
        null,
        Ui.Title(SubscriptionView.PageTitle),
        Ui.Detail(Localized.T("Check your license or manage billing.", "Verifica la licenza o gestisci la fatturazione.")),
        Ui.Styled(Localized.T("Manage plan", "Gestisci piano"), "QuietButton", () => OpenSubscription(access))));

    private void OpenSubscription(SubscriptionAccess access)
    {
        // A second click while the view is open does nothing.
        if (subscription != null) return;
        subscription = new SubscriptionView(access, access.CheckCached(), null, false);
        // The view is added after the page panels, and ShowContent then collapses all of those
        // panels.
        content.Children.Add(subscription);
        ShowContent();
        SubscriptionPageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CloseSubscription()
    {
        var page = subscription;
        if (page == null) return;
        // The field is cleared first, so IsManagingSubscription is already false when the event
        // fires. Restoring a page's visibility is left to callers, which is why ShowPage calls
        // ShowContent afterwards.
        subscription = null;
        page.Dispose();
        content.Children.Remove(page);
        SubscriptionPageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Backs the subscription page away one step (a pressed button, then the settings page itself), answering whether either was there.</summary>
    public bool TryGoBack()
    {
        if (subscription is not { } page) return false;
        // When the view has no checkout step to back out of, showing the general page closes it.
        if (!page.TryBackFromCheckout()) ShowPage("general");
        return true;
    }

    private FrameworkElement NavLabel(Page page)
    {
        TextBlock label = new() { Text = page.Title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TelranexInk");
        // Shown when one of the page's settings needs attention.
        Ellipse alert = new() { Width = 8, Height = 8, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Tag = "warn", Visibility = Visibility.Collapsed };
        alert.SetResourceReference(Shape.FillProperty, "TelranexWarn");
        alert.SetResourceReference(Shape.StrokeProperty, "TelranexInk");
        DockPanel line = new();
        DockPanel.SetDock(alert, Dock.Right);
        line.Children.Add(alert);
        // The last glyph is used for the general page and for any other id.
        var symbol = Ui.Symbol(page.Id switch
        {
            "recording" => "\uE720",
            "transcription" => "\uE765",
            "summaries" => "\uE8A5",
            "advanced" => "\uE756",
            _ => "\uE713",
        });
        symbol.Width = 24;
        symbol.Margin = new Thickness(0, 0, 10, 0);
        symbol.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(symbol);
        line.Children.Add(label);
        return line;
    }

    public void ShowPage(string id)
    {
        // An unknown id leaves everything unchanged, including an open subscription view.
        var item = nav.Items.OfType<ListBoxItem>().FirstOrDefault(item => (string)item.Tag == id);
        if (item == null) return;
        // Showing a page, even the current one, always closes the subscription view.
        CloseSubscription();
        current = id;
        nav.SelectedItem = item;
        ShowContent();
    }

    private void ShowContent()
    {
        foreach (var page in pages) page.Panel.Visibility = subscription == null && page.Id == current ? Visibility.Visible : Visibility.Collapsed;
        // Every switch starts at the top, including one to the subscription view.
        scroll.ScrollToTop();
    }

    /// <summary>
    /// Queues ShowProblems on the view's dispatcher rather than running it inside the raising call.
    /// </summary>
    private void OnSettingsChanged(object? s, EventArgs e) => Dispatcher.InvokeAsync(ShowProblems);

    private void OnFormChanged(object? s, EventArgs e) => Dispatcher.InvokeAsync(ShowProblems);

    private void ShowProblems()
    {
        var problems = runtime.ConfigProblems;
        // One line per problem. Its text is kept even when the banner is collapsed.
        problemText.Text = string.Join(Environment.NewLine, problems.Select(problem => problem.Explanation));
        problemBanner.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var missing = form.OutstandingParts();
        missingBanner.Visibility = missing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (missing.Count > 0)
        {
            missingText.Text = Localized.T("Still missing: ", "Manca ancora: ") + string.Join(", ", missing.Select(part => part.What)) + ".";
            // The Fix button leads to the page needed by the first missing part, e.g. "general" if
            // that part needs it, however many parts follow.
            string page = missing[0].Needs;
            missingAction.Content = Localized.T("Fix", "Sistema");
            // Removing before adding keeps exactly one handler attached across repeated calls.
            missingAction.Click -= MissingClicked;
            missingAction.Click += MissingClicked;
            missingAction.Tag = page;
        }

        // A page's dot shows when any missing part needs it, so two parts needing "recording"
        // still give one dot.
        var attention = missing.Select(part => part.Needs).ToHashSet();
        foreach (ListBoxItem item in nav.Items.OfType<ListBoxItem>())
            if (item.Content is DockPanel line && line.Children[0] is FrameworkElement alert) alert.Visibility = attention.Contains((string)item.Tag) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MissingClicked(object sender, RoutedEventArgs e)
    {
        if (missingAction.Tag is not string id) return;
        ShowPage(id);
        // On the general page, the access section is also scrolled into view.
        if (id == "general") form.AccessSection.BringIntoView();
    }

    private void RevealConfig()
    {
        // If the file exists, Explorer opens with it selected. Otherwise the runtime opens the
        // folder that should hold it.
        if (File.Exists(runtime.ConfigPath)) Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{runtime.ConfigPath}\"") { UseShellExecute = true });
        else TelranexRuntime.Open(System.IO.Path.GetDirectoryName(runtime.ConfigPath)!);
    }

    /// <summary>
    /// The id links a nav item's Tag to its panel, and the title labels the nav entry.
    /// </summary>
    private sealed record Page(string Id, string Title, StackPanel Panel);
}
