/*
 * Edits the shared settings model in a window that is hidden rather than closed, so one instance
 * is reused. LoadSettings snapshots the settings before each showing, and Cancel, the frame's
 * close or a user close restores that snapshot. Save commits pending bindings and drops the
 * snapshot, and Donate only drops it. Closing is cancelled unless the controller is exiting.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IconRendering;
using ZenlaLor.Core;

namespace ZenlaLor.App.Views;

public partial class SettingsWindow : ChromeWindow {
    private readonly ShellController _controller;
    private ZenlaLor.App.ViewModels.MainViewModel.SettingsSnapshot? _backup;

    public SettingsWindow(ShellController controller) {
        _controller = controller;
        InitializeComponent();
        DataContext = controller.Model;
        CenterWhenShown = true;
        Closing += Window_Closing;
    }

    public void LoadSettings(string section = "Protection") {
        // The snapshot is what Cancel rolls back to, so LoadSettings must run before the user
        // edits. Without a snapshot, Cancel only hides the window.
        _backup = _controller.Model.CaptureSettings();
        // PasswordBox.Password cannot be data-bound in WPF, so the value is copied in here and
        // copied back in CommitBindings and on LostFocus.
        ProxyPasswordBox.Password = _controller.Model.ProxyPassword;
        SelectMode(section);
        // The voice list starts loading without being awaited, so opening the window is not held
        // up.
        _controller.Model.LoadVoicesAsync();
    }

    public void SelectMode(string section) {
        (section switch {
            SettingsSections.Behavior => BehaviorRadio,
            SettingsSections.Updates or SettingsSections.ClosingProtection => UpdatesRadio,
            SettingsSections.Network => NetworkRadio,
            SettingsSections.About => AboutRadio,
            SettingsSections.Advanced => AdvancedRadio,
            _ => ProtectionRadio
        }).IsChecked = true;
        if (section == SettingsSections.ClosingProtection) {
            // Deferred to Loaded priority so the newly selected page is laid out before
            // TopCheckBox is scrolled into view.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded, new Action(FocusClosingProtection));
        }
    }
    private void OpenCharacters_Click(object sender, RoutedEventArgs e) => _controller.Characters.OpenCharacterPanel();
    private void Home_Click(object sender, RoutedEventArgs e) => _controller.ShowHome();
    private void TestAlarm_Click(object sender, RoutedEventArgs e) => _controller.PlayAlarm(true);

    private void Save_Click(object sender, RoutedEventArgs e) {
        CommitBindings();
        // Clearing the snapshot keeps a later close or cancel from reverting the saved values.
        _backup = null;
        Hide();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => PerformCancel();

    protected override void CloseWindow() => PerformCancel();

    private void PerformCancel() {
        if (_backup != null) _controller.Model.ApplySettings(_backup);
        _backup = null;
        Hide();
    }

    private void CommitBindings() {
        foreach (var box in new[] { HostTextBox, PortTextBox, UserTextBox }) {
            // Pushes text that is still in the host, port and user boxes into the model, since a
            // box that keeps focus while Save is clicked may not have updated its source.
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        _controller.Model.ProxyPassword = ProxyPasswordBox.Password;
    }

    private void Port_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    private void ProxyPassword_LostFocus(object sender, RoutedEventArgs e)
        => _controller.Model.ProxyPassword = ProxyPasswordBox.Password;

    private void Window_Closing(object? sender, CancelEventArgs e) {
        // During application exit the close goes ahead, and no rollback happens.
        if (_controller.Exiting) return;
        e.Cancel = true;
        PerformCancel();
    }

    private void AddKey_Click(object sender, RoutedEventArgs e) => _controller.ShowAddKeyDialog(this);

    private async void AuthCheck_Click(object sender, RoutedEventArgs e) => await _controller.CheckLicenseAsync(this);

    private void Privacy_Click(object sender, RoutedEventArgs e) => ShellController.OpenUrl("https://zenlalor.example/privacy");

    private void Donate_Click(object sender, RoutedEventArgs e) {
        // The snapshot is dropped, so the current edits stay in the model before navigating to the
        // updates section.
        _backup = null;
        Hide();
        _controller.Navigate(SettingsSections.Updates);
    }

    private void FocusClosingProtection() {
        TopCheckBox.BringIntoView();
    }
}
