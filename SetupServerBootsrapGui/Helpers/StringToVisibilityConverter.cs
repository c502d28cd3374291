/*
 * Shows an element only when the bound value is a string with visible characters; null, a
 * non-string value, an empty string or a whitespace-only string all give Collapsed. ConvertBack is
 * not supported, so bindings must be one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Конвертер для переключения видимости при пустой строке.
    /// </summary>
    public class StringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (string.IsNullOrWhiteSpace(value as string))
            {
                return Visibility.Collapsed;
            }
            else
            {
                return Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
