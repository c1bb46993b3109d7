namespace prinevex.Shared.Pos.V1;

// Каноническая форма товара для синхронизации POS→облако.
// Единица — одним полем UnitCode, UnitShort — её краткое название для отображения.
public record ProductSyncDto
{
    /// <summary>
    /// Record equality compares Barcodes by list reference, so two products with the same barcodes
    /// in separate lists are not equal.
    /// </summary>
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public string? Article { get; init; }

    // JSON array нескольких штрихкодов (BarcodeSet) — не одна строка.
    public required IReadOnlyList<string> Barcodes { get; init; }

    /// <summary>
    /// Required, unlike UnitShort, which falls back to "шт" when omitted, so the two can disagree
    /// if only UnitCode is sent.
    /// </summary>
    public required string UnitCode { get; init; }

    // 'шт', 'кг', 'г', 'l', 'ml' — человекочитаемая краткая форма.
    public string UnitShort { get; init; } = "шт";

    public required int Packaging { get; init; }

    public bool IsWeighed { get; init; }

    public required decimal VatPercent { get; init; }

    public required bool VatEnabled { get; init; }

    public required bool IsMarked { get; init; }

    public required bool IsArchived { get; init; }

    public bool IsFavorite { get; init; }

    public int FavoriteOrder { get; init; }

    public Guid? ProductGroupId { get; init; }

    /// <summary>
    /// Not required; if omitted it is DateTime.MinValue.
    /// </summary>
    public DateTime UpdatedAt { get; init; }
}
