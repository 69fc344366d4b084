/*
 * Hosts the tool window, whose scan, quarantine, history, report and character-carousel panels are
 * switched by page keys from StringKeys. It binds to the shared ShellController model and passes
 * selections and commands back to the shell. The threat list's selection is tracked in a separate
 * set, so each new finding is selected once on arrival without overriding later deselection. The
 * window is hidden rather than closed unless the shell is exiting, so one instance is reused. The
 * carousel cycles through Pro characters on a timer and when each animation finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using AppData;
using IconRendering;
using ZenlaLor.App.ViewModels;
using ZenlaLor.Core;

namespace ZenlaLor.App.Views;

public partial class ToolWindow : ChromeWindow
{
    public static Localizer Strings => Localizer.Current;
    public string Page { get; private set; } = StringKeys.S();
    /// <summary>
    /// Findings that have already been auto-selected once; it is cut back to the model's current
    /// threats on each sync.
    /// </summary>
    private readonly HashSet<Finding> selectedThreats = [];
    private readonly ShellController shell;
    private DispatcherTimer? carouselTimer;
    /// <summary>
    /// Starts at -1 so the first advance lands on index 0.
    /// </summary>
    private int characterIndex = -1;
    /// <summary>The characters a Pro licence unlocks, which the character page shows in turn.</summary>
    private readonly IReadOnlyList<ProductEntry> proCharacters = ProductCatalog.All.Where(entry => entry.RequiresPro).ToList();

    public ToolWindow(ShellController shell)
    {
        this.shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        CenterWhenShown = true;
        Closing += OnClosing;
        shell.Model.PropertyChanged += (_, e) =>
        {
            // This acts only while the carousel page is visible and no owned window is open.
            // OnAddKeyClick repeats the same licence check after ShowAddKeyDialog returns.
            if (Page == StringKeys.R() && IsVisible && OwnedWindows.Count == 0 && shell.Model.IsProLicensed()) ContinueAsLicensed();
        };
        // Deferred through the dispatcher so the sync runs after the collection change has been
        // handled, giving threatList.Items the chance to include new findings before Contains is
        // checked.
        shell.Model.Threats.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(SyncThreatSelection);
        // A null property name means every property changed, so the counts and buttons are
        // recomputed.
        shell.Model.PropertyChanged += (_, e) => { if (e.PropertyName is null) UpdateThreatSelectionState(); };
        Loaded += (_, _) => SyncThreatSelection();
        SyncThreatSelection();
    }

    private void SyncThreatSelection()
    {
        // Drops findings that have left the model, so a finding that returns later is treated as
        // new and selected again.
        selectedThreats.IntersectWith(shell.Model.Threats);
        foreach (Finding threat in shell.Model.Threats)
            if (threatList.Items.Contains(threat) && selectedThreats.Add(threat)) threatList.SelectedItems.Add(threat);
        UpdateThreatSelectionState();
    }

    private void UpdateThreatSelectionState()
    {
        int total = threatList.Items.Count;
        int selected = threatList.SelectedItems.Count;
        // For example, 3 of 3 selected checks the box, while 0 of 0 leaves it unchecked.
        threatSelectAll.IsChecked = total > 0 && selected == total;
        threatCountText.Text = Strings.TranslateFormat(StringKeys.cW(), selected);
        saveReportButton.IsEnabled = quarantineButton.IsEnabled = selected > 0;
        // The first key is used only when some, but not all, items are selected; an empty list
        // uses the second.
        threatStatusText.Text = Strings[total > 0 && selected < total ? StringKeys.Bu() : StringKeys.BV()];
    }

    private IReadOnlyList<Finding> GetSelectedThreats()
    {
        // The selection is copied into a new list, so later changes to the list's selection do not
        // alter what the shell receives.
        List<Finding> selection = [];
        selection.AddRange(threatList.SelectedItems.Cast<Finding>());
        return new System.Collections.ObjectModel.ReadOnlyCollection<Finding>(selection);
    }

    private void OnThreatSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateThreatSelectionState();
    private void OnThreatSelectAllClick(object sender, RoutedEventArgs e)
    {
        if (threatSelectAll.IsChecked == true) threatList.SelectAll();
        else threatList.UnselectAll();
    }

    private void OnQuarantineClick(object sender, RoutedEventArgs e) => shell.QuarantineFindings(GetSelectedThreats());

    public void NavigateTo(string page)
    {
        // When a Pro licence is present, the carousel page is skipped. ContinueAsLicensed then
        // opens settings instead, and Page is left unchanged.
        if (page == StringKeys.R() && shell.Model.IsProLicensed())
        {
            ContinueAsLicensed();
            return;
        }
        Page = page;
        scanPanel.Visibility = page == StringKeys.S() ? Visibility.Visible : Visibility.Collapsed;
        quarantinePanel.Visibility = page == StringKeys.BL() ? Visibility.Visible : Visibility.Collapsed;
        historyPanel.Visibility = page == StringKeys.Bl() ? Visibility.Visible : Visibility.Collapsed;
        reportPanel.Visibility = page == StringKeys.BM() ? Visibility.Visible : Visibility.Collapsed;
        carouselPanel.Visibility = page == StringKeys.R() ? Visibility.Visible : Visibility.Collapsed;
        string title = page == StringKeys.BL() ? Strings[StringKeys.BL()]
                   : page == StringKeys.Bl() ? Strings[StringKeys.FK()]
                   : page == StringKeys.BM() ? Strings[StringKeys.Fk()]
                   : page == StringKeys.R() ? StringKeys.FL()
                   : Strings[StringKeys.ET()];
        // Each page's title is prefixed with the same StringKeys.aE() text; the carousel title is
        // used untranslated.
        Title = StringKeys.aE() + title;
        // The quarantine list is refreshed each time its page is opened, but only if the command
        // can run.
        if (page == StringKeys.BL() && shell.Model.RefreshQuarantineCommand.CanExecute(null))
            shell.Model.RefreshQuarantineCommand.Execute(null);
        if (page == StringKeys.Bl())
        {
            // Opening history closes any open report and selects the first entry if none is
            // selected; with an empty history the selection stays null.
            shell.Model.CloseReport();
            shell.Model.SelectedHistory ??= shell.Model.History.FirstOrDefault();
        }
    }

    public void ShowSummary(ScanSummary summary)
    {
        // Navigation comes first because NavigateTo closes the report on this page; in the other
        // order, the new report would be closed at once.
        NavigateTo(StringKeys.Bl());
        shell.Model.ShowReport(summary);
    }

    private void OnOpenLastClick(object sender, RoutedEventArgs e) => ShowSummary(shell.Model.LastSummary);
    private void OnCloseReportClick(object sender, RoutedEventArgs e) => shell.Model.CloseReport();

    private void OnHistoryDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks inside a list item open a report; clicks on empty space or the
        // scrollbar are ignored.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(historyList, source) is ListBoxItem) shell.Model.ShowReport(null);
    }

    private void OnHistoryKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && historyList.SelectedItem is not null)
        {
            shell.Model.ShowReport(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// True only while the window is visible, not minimized, and on the scan page.
    /// </summary>
    public bool ShowsScan => IsVisible && WindowState != WindowState.Minimized && Page == StringKeys.S();

    private void OnClosing(object sender, CancelEventArgs e)
    {
        if (shell.Exiting) return;
        // Closing is cancelled and the window is hidden, so the instance stays alive for later
        // navigation. Only a shell exit lets the close go through.
        e.Cancel = true;
        Hide();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Hide();
    protected override void CloseWindow()
    {
        // Closing first steps back from an open report to the history list, and only a second
        // close hides the window.
        if (Page == StringKeys.Bl() && shell.Model.ReportOpen) shell.Model.CloseReport();
        else Hide();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnHistoryClick(object sender, RoutedEventArgs e) => NavigateTo(StringKeys.Bl());
    private void OnCharactersClick(object sender, RoutedEventArgs e) => NavigateTo(StringKeys.R());

    private void OnAddKeyClick(object sender, RoutedEventArgs e)
    {
        shell.ShowAddKeyDialog(this);
        if (Page == StringKeys.R() && shell.Model.IsProLicensed()) ContinueAsLicensed();
    }

    private void ContinueAsLicensed()
    {
        if (Page == StringKeys.R())
        {
            // The window is hidden and reset to the scan page, so it no longer shows the carousel
            // when next opened.
            Hide();
            NavigateTo(StringKeys.S());
        }
        shell.ShowSettings(StringKeys.r());
    }

    private void OnHelpClick(object sender, RoutedEventArgs e) => ShellController.OpenUrl(StringKeys.Fb());
    private void OnUpdateClick(object sender, RoutedEventArgs e) => shell.UpdateAppAsync(this);
    private void OnCancelUpdateClick(object sender, RoutedEventArgs e) => shell.Model.CancelAppUpdate();

    private void OnCarouselVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (carouselPanel.IsVisible)
        {
            // The Finished handler and timer are set up once on the first show; later shows reuse
            // them, so the handlers are never added twice.
            if (carouselTimer is null)
            {
                characterView.Finished += ShowNextCharacter;
                carouselTimer = new() { Interval = TimeSpan.FromSeconds(12) };
                carouselTimer.Tick += OnCarouselTick;
            }
            characterCountText.Text = Strings.TranslateFormat(StringKeys.Fl(), proCharacters.Count);
            ShowNextCharacter();
        }
        else
        {
            // Stops cycling while hidden; ShowNextCharacter also returns early when the panel is
            // not visible.
            carouselTimer?.Stop();
            characterView.Stop();
        }
    }

    private void OnCarouselClick(object sender, MouseButtonEventArgs e) => ShowNextCharacter();

    private void ShowNextCharacter()
    {
        if (proCharacters.Count == 0 || !carouselPanel.IsVisible) return;
        // Advances at most once per character, skipping any without a sprite sheet. For example,
        // with 3 characters at index 2, the next index is (2+1)%3 = 0.
        for (int i = 0; i < proCharacters.Count; i++)
        {
            characterIndex = (characterIndex + 1) % proCharacters.Count;
            SpriteSheet? sheet = CharacterLookup.GetSheet(proCharacters[characterIndex]);
            if (sheet is not null)
            {
                characterView.Pack = sheet;
                characterView.Play(new AnimationStep(StringKeys.j(), 1), new AnimationStep(StringKeys.Bc(), 1));
                break;
            }
        }
        // If no character has a sheet, the index has still moved on a full cycle, and its name is
        // shown without an animation.
        characterNameText.Text = Strings[proCharacters[characterIndex].NameKey];
        carouselDots.Children.Clear();
        // One dot per character; the current one is drawn 16 wide and the others 6.
        for (int k = 0; k < proCharacters.Count; k++)
        {
            carouselDots.Children.Add(new System.Windows.Shapes.Rectangle
            {
                Width = k == characterIndex ? 16 : 6,
                Height = 6,
                RadiusX = 3,
                RadiusY = 3,
                Margin = new(2, 0, 2, 0),
                Fill = (System.Windows.Media.Brush)FindResource(k == characterIndex ? StringKeys.Fm() : StringKeys.FM())
            });
        }
        // Restarting resets the 12-second countdown, so a click or finished animation gives the
        // next character a full interval.
        carouselTimer?.Stop();
        carouselTimer?.Start();
    }

    private void OnQuarantineSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        shell.Model.SetQuarantineSelection(quarantineList.SelectedItems.Cast<QuarantineEntry>());
        quarantineSelectAll.IsChecked = quarantineList.Items.Count > 0 && quarantineList.SelectedItems.Count == quarantineList.Items.Count;
    }

    private void OnQuarantineSelectAllClick(object sender, RoutedEventArgs e)
    {
        if (quarantineSelectAll.IsChecked == true) quarantineList.SelectAll();
        else quarantineList.UnselectAll();
    }

    private void OnQuarantineAsyncClick(object sender, RoutedEventArgs e) => shell.QuarantineFindingsAsync(this, GetSelectedThreats());
    private void OnMoreClick(object sender, RoutedEventArgs e) => menuPopup.IsOpen = true;
    private void OnPopupCloseClick(object sender, RoutedEventArgs e) => menuPopup.IsOpen = false;

    private void OnCarouselTick(object? sender, EventArgs e) => ShowNextCharacter();
};
