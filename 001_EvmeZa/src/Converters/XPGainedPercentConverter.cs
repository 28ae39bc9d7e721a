using System.Globalization;
using System.Windows.Data;

namespace EvmeZa.Converters
{
    /// <summary>Shows the XP gained, in percent of a level, with two decimals.</summary>
    public class XPGainedPercentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double percent ? $"{percent:F2}%" : "0.00%";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
