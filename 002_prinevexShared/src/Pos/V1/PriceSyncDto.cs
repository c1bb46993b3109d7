/*
 * Immutable record pairing one product with one price type, giving the amount and its currency
 * code.
 */
namespace prinevex.Shared.Pos.V1;

// Одна строка цены + тип цены по товару.
public record PriceSyncDto
{
    public required Guid ProductId { get; init; }

    public required Guid PriceTypeId { get; init; }

    public required string PriceTypeName { get; init; }

    public required bool IsSystem { get; init; }

    public required decimal Amount { get; init; }

    public required string CurrencyCode { get; init; }

    /// <summary>
    /// UpdatedAt is not required, so it holds DateTime.MinValue when omitted.
    /// </summary>
    public DateTime UpdatedAt { get; init; }
}
