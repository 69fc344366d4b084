/*
 * Shows one finding with its drive, file name and detail, plus a position counter when several
 * findings are queued. Allow sets Isolate to true and Keep sets it to false. Both close with
 * DialogResult true, so the caller tells the choice apart by Isolate and ForAll.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using IconRendering;
using ZenlaLor.App.ViewModels;
using ZenlaLor.Core;

namespace ZenlaLor.App.Views;

public partial class DetectDialog : ChromeWindow {
    public bool Isolate { get; private set; }
    public bool ForAll => ForAllCheck.IsChecked == true;

    private readonly Finding _finding;

    public DetectDialog(object model, Finding finding, int index, int count) {
        _finding = finding;
        InitializeComponent();
        DataContext = model;
        var strings = Localizer.Current;
        // GetPathRoot can return null, which is shown as empty text.
        DriveText.Text = Path.GetPathRoot(finding.Path) ?? "";
        FileButton.Content = Path.GetFileName(finding.Path);
        FileButton.ToolTip = finding.Path;
        DetailText.Text = finding.Detail;
        DetailText.ToolTip = finding.Detail;
        RangeText.Text = count > 1 ? strings.TranslateFormat("COMMON:Progress", index, count) : "";
        // Index counts from 1. With index 2 of 5, the label offers 5 - 2 + 1 = 4 findings, this
        // one included. On the last finding the box is hidden.
        ForAllCheck.Content = strings.TranslateFormat("UI:ApplyForAll", count - index + 1);
        ForAllCheck.Visibility = count - index > 0 ? Visibility.Visible : Visibility.Collapsed;
        PositionBottomRight(12);
    }

    private void Allow_Click(object sender, RoutedEventArgs e) {
        Isolate = true;
        DialogResult = true;
    }

    private void Keep_Click(object sender, RoutedEventArgs e) {
        Isolate = false;
        DialogResult = true;
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e) {
        try {
            // Explorer's /select switch opens the folder with the file highlighted. A path that no
            // longer exists is skipped.
            if (File.Exists(_finding.Path)) Process.Start("explorer.exe", $"/select,\"{_finding.Path}\"");
        } catch (Exception) { /* opening Explorer is just a convenience */ }
    }
}
