// Stand-in for the till's server (not the real server): the shape of seed.json.
using prinevex.Pos.Core.Sync;
using prinevex.Shared.Pos.V1;
using prinevex.Shared.Pricing;

namespace PosServer;

public sealed record Seed
{
    public required string Version { get; init; }
    public required Guid OrganizationId { get; init; }
    public required PosTimeZoneDto TimeZone { get; init; }
    public required List<SeedPoint> RetailPoints { get; init; }
    public required List<SeedUser> Users { get; init; }
    public required List<ProductSyncDto> Products { get; init; }
    public required List<PriceSyncDto> Prices { get; init; }
    public required List<StockSyncDto> Stocks { get; init; }
    public required List<CounterpartySyncDto> Counterparties { get; init; }
    public required List<LoyaltyCardSyncDto> LoyaltyCards { get; init; }
    public required List<PromoRule> Promotions { get; init; }
    public required List<SeedAccount> Accounts { get; init; }
    public required List<NationalCatalogHitDto> NationalCatalog { get; init; }
}

public sealed record SeedPoint(Guid Id, string Name, PosTimeZoneDto TimeZone);

public sealed record SeedUser(Guid Id, string UserName, string Password, string? Pin, string? FullName,
    string[] Roles, Dictionary<string, bool> Permissions, Guid[] RetailPointIds);

/// <summary>Cash = счёт наличных, которым пользуются смены.</summary>
public sealed record SeedAccount(Guid Id, string Name, bool Cash);
