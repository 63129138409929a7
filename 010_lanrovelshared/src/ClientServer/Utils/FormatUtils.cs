using System;
using System.Globalization;

namespace lanrovel.shared.ClientServer.Utils;

public static class FormatUtils
{
    /// <summary>
    /// A Unix time in seconds, shown in UTC as "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public static string FormatUtcUnixTimestamp(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
