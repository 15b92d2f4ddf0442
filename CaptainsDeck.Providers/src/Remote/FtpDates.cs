namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// FTP listing timestamps as the server writes them: which ones carry only a day, and the server's offset from UTC.
/// </summary>
public static class FtpDates
{
    /// <summary>A listing time with no time of day, old enough that a Unix LIST line would have written only the day.</summary>
    public static bool IsDayOnly(DateTime listTime) =>
        listTime.TimeOfDay == TimeSpan.Zero && listTime < DateTime.Now.AddDays(-150);

    /// <summary>The server's offset from UTC, from a listing time and the same file's UTC modified time, rounded to a
    /// quarter hour; beyond 14 hours is not a time zone and gives null.</summary>
    public static TimeSpan? Offset(DateTime listTime, DateTime utc)
    {
        // 14:00 listed against 12:00 UTC is 120 min, 8 quarters, +2 h. 13:58 also rounds to 8.
        double minutes = Math.Round((DateTime.SpecifyKind(listTime, DateTimeKind.Unspecified)
            - DateTime.SpecifyKind(utc, DateTimeKind.Unspecified)).TotalMinutes / 15.0);
        // 14 hours is 56 quarter hours.
        return Math.Abs(minutes) is > 14 * 4 ? null : TimeSpan.FromMinutes(minutes * 15.0);
    }
}
