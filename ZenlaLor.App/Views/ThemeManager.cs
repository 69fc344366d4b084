using AppData;
using ZenlaLor.App.Localization;

namespace ZenlaLor.App.Views;

/// <summary>
/// Resource keys of the theme (App.xaml). A tone's text brush is keyed by the tone itself and its
/// accent by the tone plus <see cref="BrushSuffix"/>.
/// </summary>
public static class ThemeManager
{
    public const string BrushSuffix = "Brush";

    public static string DangerText => Strings.Danger;
    public static string DangerBrush => Strings.Danger + BrushSuffix;
    public static string WarnBrush => Strings.Warn + BrushSuffix;
    public static string OkBrush => Strings.Ok + BrushSuffix;

    /// <summary>The carousel's dot for the character shown and for the others.</summary>
    public static string CarouselDot => StringKeys.Fm();
    public static string CarouselDotIdle => StringKeys.FM();
}
