using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EvmeZa.Converters
{
    /// <summary>
    /// Turns the re-login countdown (seconds) into the status label's text, or, bound to
    /// Visibility, shows the label only while seconds remain.
    /// </summary>
    public class ReconnectionStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int seconds = value is int i ? i : 0;
            if (targetType == typeof(Visibility))
                return seconds > 0 ? Visibility.Visible : Visibility.Collapsed;
            return seconds > 0 ? $"Launching existing connection in {seconds}s..." : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
