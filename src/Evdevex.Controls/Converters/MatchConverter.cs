namespace Evdevex.Controls.Converters;

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

/// <summary>
/// 值等于参数（逗号分隔）之一为真；无参数时值非空为真
/// </summary>
public class MatchConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var match = parameter == null ? value != null : $"{parameter}".Split(',').Contains($"{value}");
        if (targetType == typeof(Visibility))
        {
            return match ? Visibility.Visible : Visibility.Collapsed;
        }
        return match;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is true ? int.Parse($"{parameter}") : Binding.DoNothing;
    }
}
