/*
 * Immutable record giving one product's quantity in one store at a point in time.
 */
namespace prinevex.Shared.Pos.V1;

// Остаток по товару на магазине.
public record StockSyncDto
{
    public required Guid ProductId { get; init; }

    public required Guid StoreId { get; init; }

    public required decimal Quantity { get; init; }

    /// <summary>
    /// AsOf is optional and holds DateTime.MinValue when unset.
    /// </summary>
    public DateTime AsOf { get; init; }
}
