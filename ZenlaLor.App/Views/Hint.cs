using System.Windows;

namespace ZenlaLor.App.Views;

/// <summary>
/// Attached properties carrying a hint text and a radius, which defaults to 100.
/// </summary>
public static class Hint {
    /// <summary>
    /// The registered name is "Text"; the SetText and GetText accessors below are what expose it.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Hint),
            new PropertyMetadata(null));
    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    /// <summary>
    /// The registered name is "Radius"; the SetRadius and GetRadius accessors below are what expose it.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached("Radius", typeof(double), typeof(Hint),
            new PropertyMetadata(100.0));
    public static double GetRadius(DependencyObject element) => (double)element.GetValue(RadiusProperty);
    public static void SetRadius(DependencyObject element, double value) => element.SetValue(RadiusProperty, value);
}
