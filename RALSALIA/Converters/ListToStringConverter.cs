/*
 * Turns a List<string> into a short comma-separated text for WPF bindings, showing at most three
 * entries plus a count of the rest; converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace RALSALIA.Converters
{
    public class ListToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any other type, a null value or an empty list all yield an empty string.
            if (value is System.Collections.Generic.List<string> list && list.Any())
            {
                var maxDisplay = 3;
                var displayList = list.Take(maxDisplay);
                var result = string.Join(", ", displayList);
                if (list.Count > maxDisplay)
                {
                    // For example, five items a to e give "a, b, c ... (+2 más)".
                    result += $" ... (+{list.Count - maxDisplay} más)";
                }
                return result;
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
