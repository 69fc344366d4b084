/*
 * Provides a tray popup menu whose commands close the menu first and then pass the request to the
 * ShellController. The menu also closes itself when it loses activation. An isClosing flag, set by
 * both CloseMenu and the Closing event, makes sure Close is called at most once, however the close
 * began.
 */
using System.ComponentModel;
using System.Windows;
using AppData;
using IconRendering;

namespace ZenlaLor.App.Views;

public partial class TrayMenuWindow : ChromeWindow
{
    private readonly ShellController shell;
    private bool isClosing;

    public TrayMenuWindow(ShellController shell)
    {
        this.shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        Deactivated += OnDeactivated;
        Closing += OnClosing;
    }

    private void CloseMenu()
    {
        if (isClosing)
            return;
        // The flag is set before Close so that a Deactivated event raised during closing returns
        // early.
        isClosing = true;
        Close();
    }

    private void RunAfterClose(Action action)
    {
        CloseMenu();
        // The action runs after Close has been called, so any window it opens appears with the
        // menu already closing.
        action();
    }

    private void OnFullScanClick(object sender, RoutedEventArgs e) => RunAfterClose(shell.RunFullScan);
    private void OnSettingsClick(object sender, RoutedEventArgs e) => RunAfterClose(OpenSettings);
    private void OpenSettings()
    {
        shell.ShowSettings(StringKeys.Bn());
    }

    private void OnQuarantineClick(object sender, RoutedEventArgs e) => RunAfterClose(ShowQuarantine);
    private void OnUpdatesClick(object sender, RoutedEventArgs e) => RunAfterClose(ShowUpdates);
    private void ShowQuarantine()
    {
        shell.Navigate(StringKeys.BL());
    }

    private void OnAboutClick(object sender, RoutedEventArgs e) => RunAfterClose(shell.ShowAbout);
    private void ShowUpdates()
    {
        shell.Navigate(StringKeys.BM());
    }

    private void OnExitClick(object sender, RoutedEventArgs e) => RunAfterClose(Exit);
    private void Exit()
    {
        // The returned task is not awaited, so the menu handler returns at once.
        shell.ConfirmExitAsync();
    }

    private void OnDeactivated(object? sender, EventArgs e) => CloseMenu();
    /// <summary>
    /// Marks closes started elsewhere too, so a later Deactivated does not call Close again.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e) => isClosing = true;
};
