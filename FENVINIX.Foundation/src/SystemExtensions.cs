/*
 * Converts nullable DateTime values to and from Unix-epoch milliseconds; null passes through both
 * ways.
 */
namespace FENVINIX.Foundation;

public static class SystemExtensions
{
    public static long? DateTimeToEpoch(this DateTime? dateTime)
    {
        // Fractional milliseconds round to the nearest long.
        return dateTime is DateTime dt ? Convert.ToInt64((dt - DateTime.UnixEpoch).TotalMilliseconds) : null;
    }
    
    public static DateTime? DateTimeFromEpoch(long? epoch)
    {
        return epoch is long ep ? DateTime.UnixEpoch.AddMilliseconds(Convert.ToDouble(ep)) : null;
    }
}
