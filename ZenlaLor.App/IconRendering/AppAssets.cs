// Stand-in art: Assets/logo.ico and Assets/wordmark-light.png are blank placeholders for the
// missing logo and wordmark.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IconRendering;

/// <summary>The app's own art, compiled in as resources.</summary>
public static class AppAssets
{
    /// <summary>The logo the tray icons are drawn from.</summary>
    public const string BunnyIcon = "pack://application:,,,/ZenlaLor.App;component/Assets/logo.ico";

    /// <summary>The wordmark for light backgrounds.</summary>
    public const string WordmarkLight = "pack://application:,,,/ZenlaLor.App;component/Assets/wordmark-light.png";

    /// <summary>The widest frame of an icon or image resource.</summary>
    public static ImageSource LoadIconFrame(string uri)
    {
        using var stream = Application.GetResourceStream(new Uri(uri)).Stream;
        return BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(frame => frame.PixelWidth).First();
    }
}
