/*
 * Turns a string into true when it is null or empty, for one-way bindings; a whitespace-only
 * string counts as non-empty, a non-string value throws on the cast, and ConvertBack is not
 * supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Конвертер пустой строки в логическое значение.
    /// </summary>
    public class EmptyStringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty((string)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
