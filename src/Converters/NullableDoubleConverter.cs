/*
 * Formats nullable doubles for editing with a fixed Russian culture, whatever culture WPF passes
 * in, and parses edited text back, mapping blank or unparsable text to null rather than zero.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ProjectDatabase.Converters
{
    public class NullableDoubleConverter : IValueConverter
    {
        private readonly CultureInfo _culture = new CultureInfo("ru-RU");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // null → пустая строка (но не "0")
            if (value == null)
                return "";

            // ru-RU uses a comma as the decimal separator, so 1.5 is shown as "1,5".
            if (value is double d)
                return d.ToString(_culture);

            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value?.ToString()?.Trim();

            if (string.IsNullOrWhiteSpace(str))
                return null;

            // Parsed with the same ru-RU culture, so "1,5" becomes 1.5.
            if (double.TryParse(str, System.Globalization.NumberStyles.Any, _culture, out double result))
                return result;

            return null; // при ошибке → null, не "0"
        }
    }
}
