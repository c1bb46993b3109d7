namespace prinevex.Pos.Core.Models;

/// <summary>Товар с отрицательным остатком.</summary>
public sealed record NegativeStockRow(string Name, string UnitCode, decimal Quantity);
