/*
 * Turns a bound ComponentItem into its row number as text, blank for the total row or for any
 * other value.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ProjectDatabase.Models;

namespace ProjectDatabase.Converters
{
    public class IndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ComponentItem item)
            {
                // Если это строка с суммой — не показываем номер
                if (item.IsTotalRow)
                    return "";
                return item.Index.ToString();
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returning DoNothing makes WPF skip the write-back, so edits in the cell never reach
            // the source.
            return Binding.DoNothing;
        }
    }
}
