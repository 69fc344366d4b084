using System.Windows;
using AppData;
using IconRendering;
using ZenlaLor.App.ViewModels;

namespace ZenlaLor.App.Views;

/// <summary>
/// Licence key entry: the key and the email go to the view model's activation. When a proxy asks
/// for a login the dialog closes with OpenProxy set, so the shell opens the proxy settings; any
/// other failure stays on screen with the model's notice.
/// </summary>
public partial class AddKeyWindow : ChromeWindow
{
    private readonly ShellController shell;

    public AddKeyWindow(ShellController shell)
    {
        this.shell = shell;
        InitializeComponent();
        DataContext = shell.Model;
        Loaded += (_, _) => KeyTextBox.Focus();
    }

    public bool LicenseActivated { get; private set; }

    public bool OpenProxy { get; private set; }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        string key = KeyTextBox.Text.Trim();
        if (key.Length == 0)
        {
            KeyTextBox.Focus();
            return;
        }
        MainViewModel model = shell.Model;
        ErrorText.Text = string.Empty;
        ActivateButton.IsEnabled = false;
        // The engine may still be starting, so the activation waits up to half a minute for it.
        bool done = await model.WaitUntilActivatableAsync(TimeSpan.FromSeconds(30))
            && await model.RunServiceOperationAsync(StringKeys.FU(), key, null);
        ActivateButton.IsEnabled = true;
        // The dialog may have been closed while the activation ran.
        if (!IsVisible) return;
        if (done && model.IsProLicensed())
        {
            LicenseActivated = true;
            DialogResult = true;
        }
        else if (model.ProxyLoginNeeded)
        {
            OpenProxy = true;
            DialogResult = false;
        }
        else
        {
            ErrorText.Text = model.Notice;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
