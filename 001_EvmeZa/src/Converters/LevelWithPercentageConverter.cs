/*
 * Turns a game data snapshot into a display string of the current level plus the share of that
 * level's experience already earned. The share is computed from the static level table. Anything
 * other than a snapshot shows "Offline", and converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using EvmeZa.Framework.Snapshots;
using EvmeZa.Framework.Data;

namespace EvmeZa.Converters
{
    public class LevelWithPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var cur = value as GameDataSnapshot;
            if(cur != null)
            {
                try
                {
                    var ld = LevelData.GetLevelData(cur.CurLevel);
                    if (ld != null)
                    {
                        // With Exp 2500 and Exp_C 10000 this gives 25.0, formatted as "12
                        // (25.00%)" for level 12.
                        var curExPerc = cur.Exp * 100.0 / ld.Exp_C;
                        return $"{cur.CurLevel} ({curExPerc:F2}%)";
                    }
                    return $"{cur.CurLevel}";
                }
                catch
                {
                    // Any exception during lookup or formatting falls back to showing only the
                    // level number.
                    return $"{cur.CurLevel}";
                }
            }
            return "Offline";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
