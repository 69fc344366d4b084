/*
 * Value converters for one-way WPF bindings that turn booleans, state strings, paths, text and
 * counts into a Visibility or display string. Each class stands alone and holds no state beyond
 * its optional Invert flag. ConvertBack always throws NotSupportedException, so none of them can
 * be used in a two-way binding.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZenlaLor.App.ViewModels;

public sealed class VisibilityConverter : IValueConverter
{
    /// <summary>
    /// When set, the result is flipped so an element can show while the bound value is false.
    /// </summary>
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true counts as visible; null, false and any non-bool value start out
        // collapsed before Invert is applied.
        bool visible = value is true;
        if (Invert)
        {
            visible = !visible;
        }

        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

// Visible only while the bound string is one of the '|'-separated states in the parameter.
public sealed class StateVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A parameter of "Idle|Done" yields the two states Idle and Done, and a missing parameter
        // is treated as an empty string.
        string[] states = (parameter as string ?? string.Empty).Split('|');
        // A non-string value becomes null and matches no state, so it always collapses.
        return System.Array.Exists(states, state => state == value as string) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

// Bare file name for the scanned target; the tooltip carries the full path.
public sealed class FileNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? path = value as string;
        if (path != null && path.Length > 0)
        {
            // GetFileName returns an empty name for a path ending in a separator, such as a bare
            // folder path, and that case falls through to the raw value.
            string? name = System.IO.Path.GetFileName(path);
            if (name != null && name.Length > 0)
            {
                return name;
            }
        }

        // A non-string value passes through unchanged and only null becomes an empty string.
        return value ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

// Folder part of a path.
public sealed class FolderNameConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string? path = value as string;
        if (path == null)
        {
            return string.Empty;
        }

        // GetDirectoryName returns null for a root path, so a root shows as itself rather than
        // blank.
        return System.IO.Path.GetDirectoryName(path) ?? path;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

// Hides an optional text element while it is empty.
public sealed class TextVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, whitespace-only and non-string values all count as empty.
        return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

// Visible only while the bound collection or count has entries.
public sealed class CountVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only int, long and ICollection are measured, so a list of 3 gives 3 while null or any
        // other type gives 0.
        long count = value switch
        {
            int number => number,
            long number => number,
            System.Collections.ICollection collection => collection.Count,
            _ => 0,
        };
        bool visible = count > 0;
        // This acts as an exclusive-or: a count of 0 with Invert set gives false != true, which is
        // Visible.
        return visible != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
