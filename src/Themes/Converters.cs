using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MonoMate.Themes;

/// <summary>
/// Converts bool to Visibility (true = Visible, false = Collapsed)
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true gives Visible; null or any other type collapses.
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Hidden converts back to false, the same as Collapsed.
        return value is Visibility.Visible;
    }
}

/// <summary>
/// Inverse bool to Visibility (true = Collapsed, false = Visible)
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and non-bool values show the element, because only a boxed true hides it.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only Collapsed maps back to true; Hidden gives false.
        return value is Visibility.Collapsed;
    }
}

/// <summary>
/// Converts string to Visibility based on null or empty check.
/// Returns Visible if string has content, Collapsed if null or empty.
/// </summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value is treated like null and collapses the element.
        return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // This is a one-way binding, because the original text cannot be recovered from a
        // Visibility.
        throw new NotSupportedException();
    }
}
