/*
 * Computes a per-hour rate from two bound values: a quantity (double or ulong) and an elapsed time
 * in milliseconds as a long. If fewer than two values arrive, the result is "N/A". If the time is
 * not a long or is 1000 ms or less, the result is "0.00%" when the parameter is "%" and "N/A"
 * otherwise.
 */
using System.Globalization;
using System.Windows.Data;

namespace EvmeZa.Converters
{
    public class PerHourValueConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2)
                return "N/A";

            if((values[1] is long) == false || (long)values[1] <= 1000)
            {
                return parameter?.ToString() == "%" ? "0.00%" : "N/A";
            }
            // 1,800,000 ms gives 0.5 hours.
            double hours = (long)values[1] / (60.0 * 60.0 * 1000); // Convert ms to hours
            if(hours<=0)
            return parameter?.ToString() == "%" ? "0.00%" : "N/A";

            if (values[0] is double)
            {
                double num = (double)values[0];
                // A double always gets a percent sign, whatever the parameter; 10 over 0.5 hours
                // gives "20.00%".
                return $"{num / hours:N2}%";
            }
            else if (values[0] is ulong)
            {

               ulong num = (ulong)values[0];
               
               // A ulong rate is floored before formatting, so 7 over 0.5 hours gives 14, shown as
               // "14.00".
               return $"{(ulong)Math.Floor(num / hours):N2}";
            }
            return parameter?.ToString() == "%" ? "0.00%" : "N/A";
        }

       

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
