/*
 * Avalonia multi-binding converter that yields true only when the bound values hold at least one
 * bool and every bool among them is true; any non-bool value is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;

namespace VelleRen.Converters
{
    public class AndBooleanMultiConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            var booleans = values?.OfType<bool>().ToList() ?? new List<bool>();
            // Example: [true, "x"] gives true because the string is dropped, while an empty or
            // null list gives false.
            if (booleans.Count == 0)
            {
                return false;
            }
            return booleans.All(v => v);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way binding only
            throw new NotSupportedException();
        }
    }
}
