using System.ComponentModel;
using System.Windows;
using AppData;
using IconRendering;

namespace ZenlaLor.App.Views;

public partial class TrayMenuWindow : ChromeWindow
{
    private readonly ShellController shell;
    private bool isClosing;

    public TrayMenuWindow(ShellController d)
    {
        shell = d;
        InitializeComponent();
        DataContext = d.Model;
        Deactivated += OnDeactivated;
        Closing += OnClosing;
    }

    private void CloseMenu()
    {
        // Deactivation during Close would call Close again; the flag makes closing happen once.
        if (isClosing)
            return;
        isClosing = true;
        Close();
    }

    private void RunAfterClose(Action d)
    {
        // The menu closes before the action runs, so a dialog or window opened by the action is
        // not shown under the menu.
        CloseMenu();
        d();
    }

    private void OnFullScanClick(object d, RoutedEventArgs e) => RunAfterClose(shell.RunFullScan);
    private void OnSettingsClick(object d, RoutedEventArgs e) => RunAfterClose(OpenSettings);
    private void OpenSettings()
    {
        shell.ShowSettings(StringKeys.Bn());
    }

    private void OnQuarantineClick(object d, RoutedEventArgs e) => RunAfterClose(ShowQuarantine);
    private void OnUpdatesClick(object d, RoutedEventArgs e) => RunAfterClose(ShowUpdates);
    private void ShowQuarantine()
    {
        shell.Navigate(StringKeys.BL());
    }

    private void OnAboutClick(object d, RoutedEventArgs e) => RunAfterClose(shell.ShowAbout);
    private void ShowUpdates()
    {
        shell.Navigate(StringKeys.BM());
    }

    private void OnExitClick(object d, RoutedEventArgs e) => RunAfterClose(Exit);
    private void Exit()
    {
        shell.ConfirmExitAsync();
    }

    private void OnDeactivated(object? d, EventArgs e) => CloseMenu();
    /// <summary>
    /// Marks closes not started by CloseMenu as well, so a later deactivation does not call Close
    /// again.
    /// </summary>
    private void OnClosing(object? d, CancelEventArgs e) => isClosing = true;
};
