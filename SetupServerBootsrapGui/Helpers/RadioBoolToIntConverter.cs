using System;
using System.Globalization;
using System.Windows.Data;

namespace SetupServerBootsrapGui.Helpers
{
    /// <summary>
    /// Конвертер для RadioButton
    /// </summary>
    public class RadioBoolToIntConverter : IValueConverter
    {
        /// <summary>
        /// Метод для конвертации целочисленного значения в логическое.
        /// </summary>
        /// <param name="value">Значение для конвертации.</param>
        /// <param name="targetType">Тип выходного значения (не используется).</param>
        /// <param name="parameter">Параметр для сравнения с целочисленным значением.</param>
        /// <param name="culture">Культура (не используется).</param>
        /// <returns>Логическое значение: <code>true</code>, если целочисленное значение совпадает с параметром, иначе <code>false</code>.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int and the parameter must parse as an int; a null or
            // non-integer parameter throws instead of returning false.
            if ((int)value == int.Parse(parameter.ToString()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Метод для обратного преобразования значения в исходный тип.
        /// </summary>
        /// <param name="value">Значение для обратного преобразования (состояние RadioButton).</param>
        /// <param name="targetType">Целевой тип для обратного преобразования (не используется).</param>
        /// <param name="parameter">Параметр, который возвращается как результат.</param>
        /// <param name="culture">Информация о культуре (не используется).</param>
        /// <returns>Обратно преобразованное значение (тоже параметр).</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // В XAML в ConverterParameter передается значение 1, 2, 3 и т.д., его и возвращаем.
            return true.Equals(value) ? parameter : Binding.DoNothing;
        }
    }
}
