/*
 * Converts whole Unix-epoch seconds to local DateTime and back, truncating fractional seconds by
 * the int cast.
 */
using System;

public static class CustomExpandedMethods
{
    public static DateTime UnixToTime(int seconds)
    {
        return DateTime.UnixEpoch.AddSeconds(seconds).ToLocalTime();
    }

    public static int TimeToUnix(this DateTime time)
    {
        return (int)(time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
    }
}
