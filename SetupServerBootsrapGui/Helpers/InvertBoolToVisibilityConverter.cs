/*
 * Maps a bool to Visibility the opposite way from the usual converter: true collapses the element
 * and false shows it. A null or non-bool value throws on the unboxing cast, and ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Конвертер для переключения видимости при значении <code>false</code>.
    /// </summary>
    public class InvertBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
