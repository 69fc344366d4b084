/*
 * Provides a reusable title bar whose glyph, icon geometry, title, subtitle, accent brush and
 * minimize-button flag are dependency properties, so host windows can set or bind them in XAML.
 * Its buttons act on whatever Window contains the control: close goes through that window's normal
 * Close path and minimize sets its state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenlaLor.App.Views;

public partial class WindowHeader : UserControl
{
    /// <summary>
    /// Defaults to an empty string so bindings read "" rather than null.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(WindowHeader), new PropertyMetadata(string.Empty));

    /// <summary>
    /// No default metadata is given, so the geometry stays null until set.
    /// </summary>
    public static readonly DependencyProperty IconGeometryProperty =
        DependencyProperty.Register(nameof(IconGeometry), typeof(Geometry), typeof(WindowHeader));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(WindowHeader), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(WindowHeader), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The default brush is one object shared by every header that leaves Accent unset, with RGB
    /// 45, 131, 219.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(WindowHeader), new PropertyMetadata(new SolidColorBrush(Color.FromRgb(45, 131, 219))));

    /// <summary>
    /// The minimize button is off unless a host opts in.
    /// </summary>
    public static readonly DependencyProperty ShowMinimizeProperty =
        DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(WindowHeader), new PropertyMetadata(false));

    public WindowHeader()
    {
        InitializeComponent();
    }

    public string Glyph
    {
        get { return (string)GetValue(GlyphProperty); }
        set { SetValue(GlyphProperty, value); }
    }

    public Geometry IconGeometry
    {
        get { return (Geometry)GetValue(IconGeometryProperty); }
        set { SetValue(IconGeometryProperty, value); }
    }

    public string Title
    {
        get { return (string)GetValue(TitleProperty); }
        set { SetValue(TitleProperty, value); }
    }

    public string Subtitle
    {
        get { return (string)GetValue(SubtitleProperty); }
        set { SetValue(SubtitleProperty, value); }
    }

    public Brush Accent
    {
        get { return (Brush)GetValue(AccentProperty); }
        set { SetValue(AccentProperty, value); }
    }

    public bool ShowMinimize
    {
        get { return (bool)GetValue(ShowMinimizeProperty); }
        set { SetValue(ShowMinimizeProperty, value); }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Close raises the host's Closing event, so a host such as UsbToast can turn it into Hide;
        // if the control is not in a window, nothing happens.
        Window.GetWindow(this)?.Close();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a window, for example at design
        // time.
        Window? host = Window.GetWindow(this);
        if (host != null)
        {
            host.WindowState = WindowState.Minimized;
        }
    }
}
