using System;
using System.Windows;
using System.Windows.Data;

namespace converter_360
{
    public class ProgressConverter : IMultiValueConverter
    {
       

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            
            // values[0] is a percentage and values[1] is a full size. For example, 25 and 200 give
            // 50. Until both bindings resolve, the target keeps its default.
            if (values[0] == DependencyProperty.UnsetValue || values[1] == DependencyProperty.UnsetValue)
                return DependencyProperty.UnsetValue;
            return double.Parse(values[0].ToString()) / 100*double.Parse(values[1].ToString());
            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
