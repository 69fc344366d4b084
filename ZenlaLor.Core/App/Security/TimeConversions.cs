using System;

namespace App.Security;

public static class TimeConversions
{
    /// <summary>
    /// Fixed offset with no daylight saving adjustment.
    /// </summary>
    public static readonly TimeSpan Publisher = TimeSpan.FromHours(-4);

    /// <summary>Returns the calendar date in the publisher's timezone for the given UTC epoch.</summary>
    public static DateTime ToLocalDate(long seconds)
    {
        DateTimeOffset date = DateTimeOffset.FromUnixTimeSeconds(seconds);
        date = date.ToOffset(Publisher);
        // Example: 1700000000 is 22:13 UTC on 14 Nov 2023, which gives 14 Nov at -4.
        return date.Date;
    }

    /// <summary>Returns the whole number of days from the given UTC epoch to the given instant, never below zero.</summary>
    public static int DaysSince(long seconds, DateTimeOffset now) =>
        Math.Max(0, (int)Math.Floor((now - DateTimeOffset.FromUnixTimeSeconds(seconds)).TotalDays));
}
