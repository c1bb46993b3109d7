namespace prinevex.Pos.Core.Logic;

/// <summary>
/// Время кассы = время магазина, а не часовой пояс машины. Зона и смещение приходят с сервера.
/// </summary>
public static class PosTime
{
    /// <summary>
    /// Null when the server gave no zone, or its zone was rejected; local time then uses _fixed.
    /// </summary>
    private static TimeZoneInfo? _zone;

    /// <summary>Смещение по умолчанию: UTC+5.</summary>
    private static readonly TimeSpan DefaultOffset = TimeSpan.FromHours(5);

    private static TimeSpan _fixed = DefaultOffset;

    /// <summary>IANA-зона ("Asia/Almaty"), если сервер её передал. <c>null</c> — только смещение.</summary>
    public static string? ZoneId { get; private set; }

    /// <summary>Смещение пояса к UTC. До первого <see cref="SetZone"/> — смещение по умолчанию.</summary>
    public static TimeSpan Offset => (_zone?.GetUtcOffset(DateTime.UtcNow)) ?? _fixed;

    /// <summary>
    /// Принимает зону с сервера. <paramref name="serverOffsetMinutes"/> — смещение сервера в минутах;
    /// если его нет — смещение по умолчанию. Зона берётся, только если её смещение совпадает с серверным.
    /// </summary>
    public static void SetZone(string? ianaId, int? serverOffsetMinutes)
    {
        // The zone and the offset are replaced together, so a stale zone never stays next to a new
        // offset.
        var (zone, offset) = Choose(ianaId, serverOffsetMinutes, DateTime.UtcNow);
        _zone = zone;
        _fixed = offset;
        ZoneId = string.IsNullOrWhiteSpace(ianaId) ? null : ianaId.Trim();
    }

    /// <summary>Выбор пояса без статики.</summary>
    public static (TimeZoneInfo? Zone, TimeSpan Offset) Choose(string? ianaId, int? serverOffsetMinutes, DateTime nowUtc)
    {
        // Example: 300 minutes gives UTC+5; a missing value also falls back to UTC+5.
        var offset = serverOffsetMinutes is { } m ? TimeSpan.FromMinutes(m) : DefaultOffset;
        TimeZoneInfo? zone = null;
        if (!string.IsNullOrWhiteSpace(ianaId))
        {
            // An unknown or malformed zone id throws here; the zone is dropped and the fixed
            // offset stays.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(ianaId.Trim()); }
            catch (Exception) { zone = null; } // зоны нет в системе — остаётся только смещение
            // Зона с другим смещением, чем у сервера, отбрасывается.
            if (zone != null && zone.GetUtcOffset(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)) != offset) zone = null;
        }
        return (zone, offset);
    }

    /// <summary>Местная кассовая дата/время — вместо DateTime.Now.</summary>
    public static DateTime NowLocal => ToLocal(DateTime.UtcNow);

    public static DateTime ToLocal(DateTime instant) => ToLocal(instant, _zone, _fixed);

    /// <summary>Чистое ядро: время -> местное время пояса.</summary>
    public static DateTime ToLocal(DateTime instant, TimeZoneInfo? zone, TimeSpan fixedOffset)
    {
        // Unspecified input is taken as UTC, not as machine-local time.
        var utc = instant.Kind == DateTimeKind.Local ? instant.ToUniversalTime() : DateTime.SpecifyKind(instant, DateTimeKind.Utc);
        var local = zone != null ? TimeZoneInfo.ConvertTimeFromUtc(utc, zone) : utc + fixedOffset;
        // The result is marked Unspecified because it is shop time, neither UTC nor machine-local.
        return DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
    }
}
