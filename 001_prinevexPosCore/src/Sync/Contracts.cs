/*
 * Holds the request and response shapes the register exchanges with the server as JSON. Properties
 * marked required must be set when a record is built. When System.Text.Json deserializes a record,
 * a missing required member makes it fail. Other members keep their default values, such as 0 or
 * null. The shift types follow one lifecycle. CurrentShiftDto or OpenShiftBody with
 * OpenShiftResultDto supplies the shift Id. DrawerBody records cash movements against that Id.
 * ShiftReportDto summarises the shift. CloseShiftBody with CloseShiftResultDto ends it.
 */
namespace prinevex.Pos.Core.Sync;

// Касса ставит заголовок X-Pos-Api-Version: 1 — версия контракта, с которой она работает.

/// <summary>Текущий пользователь (/api/me).</summary>
public record MeDto
{
    /// <summary>
    /// Id, UserName and the other required members must be present in the response, or
    /// deserialization fails.
    /// </summary>
    public required Guid Id { get; init; }
    public required string UserName { get; init; }
    public string? FullName { get; init; }
    public string[]? Roles { get; init; }
    /// <summary>Право → предоставлено.</summary>
    public IReadOnlyDictionary<string, bool>? Permissions { get; init; }
    /// <summary>Кассы, назначенные пользователю.</summary>
    public IReadOnlyList<Guid> RetailPointIds { get; init; } = Array.Empty<Guid>();
}

public record PagedDto<T>
{
    /// <summary>
    /// Items holds the records of one request. Total is a separate count sent by the server.
    /// </summary>
    public required IReadOnlyList<T> Items { get; init; }
    public int Total { get; init; }
}

public record RetailPointDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Null when the server sends no organization for the point.
    /// </summary>
    public Guid? OrganizationId { get; init; }
}

public record MoneyAccountDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
}

public record ShiftAccountDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
}

public record CurrentShiftDto
{
    public required Guid Id { get; init; }
    public required Guid RetailPointId { get; init; }
    public required DateTime OpenedAt { get; init; }
    /// <summary>
    /// Stays 0 when the server leaves it out.
    /// </summary>
    public decimal OpeningFloat { get; init; }
}

public record OpenShiftBody
{
    public required Guid RetailPointId { get; init; }
    public decimal OpeningFloat { get; init; }
    /// <summary>
    /// Null leaves the choice of cash account to the server.
    /// </summary>
    public Guid? CashAccountId { get; init; }
}

public record OpenShiftResultDto
{
    public required Guid Id { get; init; }
    public required DateTime OpenedAt { get; init; }
}

public record CloseShiftBody
{
    /// <summary>
    /// The counted cash in the drawer. The server returns the expected amount and the difference in
    /// CloseShiftResultDto.
    /// </summary>
    public required decimal ActualCash { get; init; }
}

public record CloseShiftResultDto
{
    public required Guid Id { get; init; }
    public required DateTime ClosedAt { get; init; }
    public decimal ExpectedCash { get; init; }
    public decimal ActualCash { get; init; }
    public decimal Difference { get; init; }
}

public record DrawerBody
{
    /// <summary>&gt; 0 — внесение, &lt; 0 — выплата.</summary>
    public required decimal Amount { get; init; }
    /// <summary>
    /// Optional text kept alongside the movement.
    /// </summary>
    public string? Reason { get; init; }
}

public record ShiftReportDto
{
    public required Guid ShiftId { get; init; }
    public required DateTime OpenedAt { get; init; }
    /// <summary>
    /// Null while the shift is still open.
    /// </summary>
    public DateTime? ClosedAt { get; init; }
    public decimal OpeningFloat { get; init; }
    public int SalesCount { get; init; }
    public decimal SalesCash { get; init; }
    public decimal SalesCard { get; init; }
    public int ReturnsCount { get; init; }
    public decimal ReturnsCash { get; init; }
    public decimal ReturnsCard { get; init; }
    public decimal DrawerIn { get; init; }
    public decimal DrawerOut { get; init; }
    public decimal ExpectedCash { get; init; }
}

public record QuickCreateProductBody
{
    public required string Name { get; init; }
    public required string Barcode { get; init; }
    public required decimal Price { get; init; }
}

public record QuickCreatedProductDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Barcode { get; init; }
    public required decimal Price { get; init; }
}

/// <summary>Запись национального каталога товаров.</summary>
public record NationalCatalogHitDto
{
    public required string Gtin { get; init; }
    public required string Name { get; init; }
}
