using prinevex.Shared.Pricing;

namespace prinevex.Shared.Pos.V1;

/// <summary>
/// Ответ сервера на запрос синхронизации Касса/ЯКасса — полный снимок данных.
/// Касса заменяет локальные таблицы данными из этого ответа.
/// </summary>
public record PosSyncResponse
{
    public required DateTime ServerTime { get; init; }
    public required IReadOnlyList<ProductSyncDto> Products { get; init; }
    public required IReadOnlyList<PriceSyncDto> Prices { get; init; }
    public required IReadOnlyList<StockSyncDto> Stocks { get; init; }
    public required IReadOnlyList<CounterpartySyncDto> Counterparties { get; init; }
    public required IReadOnlyList<Guid> DeletedProductIds { get; init; }
    /// <summary>
    /// Defaults to false when the sender omits it, so it must be set explicitly to mark Stocks as a
    /// full snapshot.
    /// </summary>
    public bool StocksFullSnapshot { get; init; }
    /// <summary>
    /// Not required despite the non-nullable type, so this and the members below can stay null when
    /// omitted; check for null before use.
    /// </summary>
    public IReadOnlyList<PromoRule> Promotions { get; init; }

    /// <summary>Карты лояльности (для привязки к продажам на кассе).</summary>
    public IReadOnlyList<LoyaltyCardSyncDto> LoyaltyCards { get; init; }

    /// <summary>Часовой пояс точки, к которой привязана касса.</summary>
    public PosTimeZoneDto TimeZone { get; init; }

    /// <summary>Карта часовых поясов всех точек: PointId → PosTimeZoneDto.</summary>
    public IReadOnlyDictionary<Guid, PosTimeZoneDto> RetailPointTimeZones { get; init; }
}

/// <summary>Часовой пояс в формате для передачи в POS.</summary>
public record PosTimeZoneDto
{
    public required string Id { get; init; }
    /// <summary>
    /// Offset kept in whole minutes so half-hour zones fit, e.g. 330 is 5 h 30 min.
    /// </summary>
    public required int UtcOffsetMinutes { get; init; }
}
