using System;
using System.Windows.Data;

namespace converter_360
{
    /// <summary>
    /// Binds a radio button to one value of an enum property: checked while the property holds the
    /// value given as the parameter, and checking it sets that value.
    /// </summary>
    public class EnumBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Equals(value, parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return true.Equals(value) ? parameter : Binding.DoNothing;
        }
    }
}
