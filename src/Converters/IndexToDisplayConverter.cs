/*
 * Shows a bound int as its decimal text only when it is positive; zero, negatives and non-int
 * values all become an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ProjectDatabase.Converters
{
    /// <summary>
    /// Отображает Index компонента. Если Index равен нулю, возвращает пустую строку.
    /// </summary>
    public class IndexToDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int index && index > 0)
                return index.ToString();

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way; DoNothing leaves the bound source untouched.
            return Binding.DoNothing;
        }
    }
}
