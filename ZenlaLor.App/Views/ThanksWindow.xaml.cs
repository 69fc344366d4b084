/*
 * Displays a model-bound dialog whose only action, OK, closes it with a true result.
 */
using System.Windows;

namespace ZenlaLor.App.Views;

public partial class ThanksWindow : ChromeWindow {
    public ThanksWindow(object model) {
        InitializeComponent();
        DataContext = model;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
