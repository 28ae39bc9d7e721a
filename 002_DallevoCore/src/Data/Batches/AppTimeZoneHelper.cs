namespace Dallevo.Core.Data.Batches;

/// <summary>
/// The application's clock for timestamps written with batched updates.
/// </summary>
public static class AppTimeZoneHelper
{
    public static DateTime Now => DateTime.Now;
}
