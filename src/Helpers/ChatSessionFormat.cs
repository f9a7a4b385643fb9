/*
 * Turns a Unix-millisecond timestamp into a relative label for chat lists, running from Just now
 * and minutes through Today, Yesterday and a weekday to a full date.
 */
namespace BellaLio.App.Helpers;

public static class ChatSessionFormat
{
    public static string FormatLastMessageTime(long unixMs)
    {
        var msgLocal = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
        var now = DateTimeOffset.Now;
        var age = now - msgLocal;

        if (age.TotalMinutes < 1)
            return "Just now";
        if (age.TotalHours < 1)
            return $"{(int)age.TotalMinutes} min ago";
        // After the first hour, calendar days decide, so a message three hours old at 01:00 shows
        // Yesterday rather than Today.
        if (msgLocal.Date == now.Date)
            return $"Today, {msgLocal:h:mm tt}";
        if (msgLocal.Date == now.Date.AddDays(-1))
            return $"Yesterday, {msgLocal:h:mm tt}";
        if (age.TotalDays < 7)
            return msgLocal.ToString("ddd, h:mm tt");
        return msgLocal.ToString("dd/MM/yyyy, h:mm tt");
    }
}
