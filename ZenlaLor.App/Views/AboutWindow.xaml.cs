/*
 * Shows app information bound to the shell's model, with buttons that open the repository, license
 * and guide links through the shell. The close button and the chrome close override both just hide
 * the window, and the Closing handler cancels real closes, so one instance is reused until the
 * shell reports Exiting.
 */
using System.Windows;
using IconRendering;

namespace ZenlaLor.App.Views;

/// <summary>
/// App information. Closing only hides the window unless the shell is exiting.
/// </summary>
public partial class AboutWindow : ChromeWindow
{
    private readonly ShellController shell;

    public AboutWindow(ShellController shell)
    {
        this.shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        logoImage.Source = AppAssets.LoadIconFrame(AppAssets.WordmarkLight);
        CenterWhenShown = true;
        Closing += (_, e) =>
        {
            // While the shell keeps running, cancelling here keeps the instance alive for the next
            // show.
            if (!shell.Exiting)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    protected override void CloseWindow() => Hide();
    private void Close_Click(object sender, RoutedEventArgs e) => Hide();
    private void Repository_Click(object sender, RoutedEventArgs e) => ShellController.OpenUrl(ZenlaLor.Model.Links.RepositoryUrl);
    private void License_Click(object sender, RoutedEventArgs e) => ShellController.OpenUrl(ZenlaLor.Model.Links.LicenseUrl);
    private void Guide_Click(object sender, RoutedEventArgs e) => ShellController.OpenUrl(ZenlaLor.Model.Links.BaseUrl);
}
