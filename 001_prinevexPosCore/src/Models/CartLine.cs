namespace prinevex.Pos.Core.Models;

/// <summary>Позиция корзины.</summary>
public sealed class CartLine
{
    public Guid ProductId { get; init; }
    public string Name { get; init; } = "";
    public string UnitCode { get; init; } = "";
    public string UnitShort { get; init; } = "шт";
    public bool IsWeighed { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal VatPercent { get; init; }
    public Guid? ProductGroupId { get; init; }

    public decimal Quantity { get; set; }
    /// <summary>Ручная скидка на всю позицию.</summary>
    public decimal Discount { get; set; }
    /// <summary>Скидка продвижений и карты (пишет Cart.Reprice).</summary>
    public decimal AutoDiscount { get; set; }

    /// <summary>Цена × количество, без округления.</summary>
    public decimal GrossTotal => UnitPrice * Quantity;
    /// <summary>Сумма позиции после скидок, без округления.</summary>
    public decimal LineTotal => GrossTotal - Discount - AutoDiscount;
}
