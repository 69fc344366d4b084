/*
 * Builds a modal message with OK and Cancel whose colours and glyph depend on a tone string, and
 * Show returns true only when OK was clicked. Show attaches a visible owner when one is given, and
 * otherwise centres the dialog on the screen. With an empty okText the dialog shows only a Cancel
 * button, which then takes the warning style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AppData;
using ZenlaLor.App.Localization;

namespace ZenlaLor.App.Views;

public partial class MessageDialog : ChromeWindow {
    public MessageDialog(string title, string message, string okText, string cancelText, string tone = "Danger") {
        InitializeComponent();
        MessageText.Text = title;
        DetailText.Text = message;
        DetailText.ToolTip = message;
        if (string.IsNullOrEmpty(message)) {
            DetailText.Visibility = Visibility.Collapsed;
            DetailText.ToolTip = null;
        }
        OkButton.Content = okText;
        CancelButton.Content = cancelText;
        // Tone is compared with StringKeys.DE(), By() and Bz(). Any other value, including the
        // default "Danger", falls to the danger badge and button style.
        var (badge, glyph, primary) = tone switch {
            _ when tone == StringKeys.DE() || tone == StringKeys.By() => (Strings.Warn, "\uE7BA", "ButtonWarning"),
            _ when tone == StringKeys.Bz() => (Strings.Ok, "\uE8FB", "ButtonWarning"),
            _ => ("BadgeDanger", "\uE730", "ButtonDanger")
        };
        var brush = (Brush)Application.Current.Resources[badge];
        HeaderBorder.Background = brush;
        TitleText.Foreground = brush;
        TitleText.Text = glyph;
        OkButton.Style = (Style)Application.Current.Resources[primary];
        if (string.IsNullOrEmpty(okText)) {
            OkButton.Visibility = Visibility.Collapsed;
            CancelButton.Style = (Style)Application.Current.Resources["ButtonWarning"];
        }
        // Cancel gets the initial focus, so a key that activates the focused button dismisses the
        // dialog rather than confirming it.
        Loaded += (_, _) => CancelButton.Focus();
    }

    public static bool Show(Window? owner, string title, string message, string okText, string cancelText, string tone = "Danger") {
        var dlg = new MessageDialog(title, message, okText, cancelText, tone);
        if (owner is { IsVisible: true }) {
            dlg.Owner = owner;
        } else {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // ShowDialog returns a nullable bool. Closing through the window frame leaves it false or
        // null, and both give false here.
        return dlg.ShowDialog() == true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
